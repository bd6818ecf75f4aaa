// Stand-in for Enterprise Library Logging and Common (not served by any registry): the base of
// custom trace listeners, their formatter, and the attribute that names a listener's
// configuration type.
using System;
using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;

namespace Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners
{
    public abstract class CustomTraceListener : TraceListener
    {
        public ILogFormatter Formatter { get; set; }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Logging.Formatters
{
    public interface ILogFormatter
    {
        string Format(LogEntry log);
    }

    /// <summary>
    /// Fills "{message}", "{category}" and "{timestamp}" in its template.
    /// </summary>
    public class TextFormatter : ILogFormatter
    {
        private readonly string template;

        public TextFormatter(string template)
        {
            this.template = template;
        }

        public string Format(LogEntry log)
        {
            return this.template
                .Replace("{message}", log.Message)
                .Replace("{category}", string.Join(",", log.Categories))
                .Replace("{timestamp}", log.TimeStamp.ToString("u"));
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Common.Configuration
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigurationElementTypeAttribute : Attribute
    {
        public ConfigurationElementTypeAttribute(Type configurationType)
        {
            this.ConfigurationType = configurationType;
        }

        public Type ConfigurationType { get; private set; }
    }
}
