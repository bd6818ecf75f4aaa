using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Shell.Technical_Services.Messaging
{
    /// <summary>
    /// The one process-wide bus. Colleagues are held weakly, so a colleague that nothing else
    /// holds can be collected and unregister itself in its finalizer. Messages are routed by key
    /// only and delivered on the caller's thread.
    /// </summary>
    public class Mediator
    {
        private static readonly Mediator instance = new Mediator();

        private readonly object lockObject = new object();

        /// <summary>
        /// Key to the sinks registered under it, each a weakly held colleague and its method.
        /// </summary>
        private readonly Dictionary<string, List<KeyValuePair<WeakReference, MethodInfo>>> sinks = new Dictionary<string, List<KeyValuePair<WeakReference, MethodInfo>>>();

        private Mediator()
        {
        }

        public static Mediator Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Registers every [MediatorMessageSink] method of the colleague. A colleague that is
        /// already registered is not added again.
        /// </summary>
        public void Register(object colleague)
        {
            // Private methods are found only on the type that declares them, so each base type
            // is searched too.
            var methods = new List<MethodInfo>();
            for (var type = colleague.GetType(); type != null; type = type.BaseType)
            {
                methods.AddRange(type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }

            lock (lockObject)
            {
                foreach (var method in methods)
                {
                    foreach (MediatorMessageSinkAttribute attribute in method.GetCustomAttributes(typeof(MediatorMessageSinkAttribute), false))
                    {
                        List<KeyValuePair<WeakReference, MethodInfo>> list;
                        if (!sinks.TryGetValue(attribute.Message, out list))
                        {
                            list = new List<KeyValuePair<WeakReference, MethodInfo>>();
                            sinks.Add(attribute.Message, list);
                        }

                        list.RemoveAll(sink => !sink.Key.IsAlive);
                        if (!list.Any(sink => ReferenceEquals(sink.Key.Target, colleague) && sink.Value == method))
                        {
                            list.Add(new KeyValuePair<WeakReference, MethodInfo>(new WeakReference(colleague), method));
                        }
                    }
                }
            }
        }

        public void Unregister(object colleague)
        {
            lock (lockObject)
            {
                // A finalizer calls this after the weak references to its object are cleared, so
                // dead entries go too.
                foreach (var list in sinks.Values)
                {
                    list.RemoveAll(sink => !sink.Key.IsAlive || ReferenceEquals(sink.Key.Target, colleague));
                }
            }
        }

        /// <summary>
        /// Calls every live sink registered under the key, on the caller's thread. A key that
        /// nobody receives is ignored.
        /// </summary>
        public void NotifyColleagues<T>(string key, T message)
        {
            var receivers = new List<KeyValuePair<object, MethodInfo>>();

            lock (lockObject)
            {
                List<KeyValuePair<WeakReference, MethodInfo>> list;
                if (!sinks.TryGetValue(key, out list))
                {
                    return;
                }

                foreach (var sink in list)
                {
                    var target = sink.Key.Target;
                    if (target != null)
                    {
                        receivers.Add(new KeyValuePair<object, MethodInfo>(target, sink.Value));
                    }
                }
            }

            // The sinks run outside the lock, so a sink can send, register and unregister.
            foreach (var receiver in receivers)
            {
                try
                {
                    receiver.Value.Invoke(receiver.Key, new object[] { message });
                }
                catch (TargetInvocationException exception)
                {
                    // The sink's own exception reaches the sender, as from a direct call.
                    ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                }
            }
        }
    }
}
