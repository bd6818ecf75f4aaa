using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Technical_Services
{
    /// <summary>
    /// Writes through the Enterprise Library Logger. Without a category the entry goes to the
    /// "General" category, as Logger.Write(message) does.
    /// </summary>
    public class LoggerWrapper : ILoggerWrapper
    {
        public void Write(string message)
        {
            Logger.Write(message);
        }

        public void Write(string message, string category)
        {
            Logger.Write(message, category);
        }
    }
}
