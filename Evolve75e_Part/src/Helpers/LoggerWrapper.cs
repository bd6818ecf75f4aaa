using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Evolve75e_Part.Helpers
{
    /// <summary>
    /// The overload without category leaves the category choice to the logging configuration.
    /// </summary>
    public interface ILogger
    {
        void Write(string message);
        void Write(string message, string category);
    }

    /// <summary>
    /// Writes through Enterprise Library Logging.
    /// </summary>
    public class LoggerWrapper : ILogger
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
