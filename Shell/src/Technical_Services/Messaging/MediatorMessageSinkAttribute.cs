using System;

namespace Shell.Technical_Services.Messaging
{
    /// <summary>
    /// Marks a method, private ones included, that receives the messages sent under the given key.
    /// The method takes one parameter, the message.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MediatorMessageSinkAttribute : Attribute
    {
        public MediatorMessageSinkAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
