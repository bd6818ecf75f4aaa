namespace SkypeDriver
{
    /// <summary>
    /// The softphone as the call manager sees it: a receiver of API text commands.
    /// </summary>
    interface ISoftphone
    {
        void SendMessage(string message);
    }
}
