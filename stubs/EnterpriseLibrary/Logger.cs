// Stand-in for Enterprise Library Logging (not served by any registry). Logger hands each entry
// to the trace listeners that the application's configuration file names for the entry's
// category (section "loggingConfiguration", see LoggingSettings); entries of a category that no
// listener takes are appended to the configured log file.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Logging.Formatters;

namespace Microsoft.Practices.EnterpriseLibrary.Logging
{
    public static class Logger
    {
        private static readonly object lockObject = new object();

        private static List<KeyValuePair<string[], TraceListener>> listeners;

        private static string logFile;

        public static void Write(object message)
        {
            // In this stub an entry written without a category always goes to "General", while
            // Enterprise Library's Logger.Write(object) uses the default category that its
            // configuration names.
            Write(message, "General");
        }

        public static void Write(object message, string category)
        {
            var entry = new LogEntry { Message = message == null ? string.Empty : message.ToString() };
            entry.Categories.Add(category);
            Write(entry);
        }

        public static void Write(LogEntry log)
        {
            lock (lockObject)
            {
                Load();
                bool handled = false;
                // Unlike Enterprise Library, this stub applies no filters such as priority or
                // logging enabled: each listener whose categories share at least one with the
                // entry gets it.
                foreach (var listener in listeners)
                {
                    if (listener.Key.Any(c => log.Categories.Contains(c)))
                    {
                        handled = true;
                        listener.Value.TraceData(new TraceEventCache(), "Logger", TraceEventType.Information, 0, log);
                    }
                }

                if (!handled && logFile != null)
                {
                    try
                    {
                        File.AppendAllText(logFile, string.Format("{0:u} [{1}] {2}{3}", log.TimeStamp, string.Join(",", log.Categories), log.Message, System.Environment.NewLine));
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The path of the log file that the configuration names, or null.
        /// </summary>
        public static string LogFilePath
        {
            get
            {
                lock (lockObject)
                {
                    Load();
                    return logFile;
                }
            }
        }

        /// <summary>
        /// Drops the listeners read from the configuration, so that the next entry reads it again.
        /// </summary>
        public static void Reset()
        {
            lock (lockObject)
            {
                listeners = null;
            }
        }

        private static void Load()
        {
            if (listeners != null)
            {
                return;
            }

            listeners = new List<KeyValuePair<string[], TraceListener>>();
            logFile = null;
            var settings = ConfigurationManager.GetSection("loggingConfiguration") as LoggingSettings;
            if (settings == null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(settings.LogFile))
            {
                logFile = System.Environment.ExpandEnvironmentVariables(settings.LogFile);
                if (!Path.IsPathRooted(logFile))
                {
                    logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logFile);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            }

            foreach (ListenerElement element in settings.Listeners)
            {
                var listener = (TraceListener)Activator.CreateInstance(Type.GetType(element.Type, true));
                listener.Name = element.Name;
                var customListener = listener as TraceListeners.CustomTraceListener;
                if (customListener != null && !string.IsNullOrEmpty(element.Template))
                {
                    customListener.Formatter = new TextFormatter(element.Template);
                }

                var categories = element.Categories.Split(',').Select(c => c.Trim()).ToArray();
                listeners.Add(new KeyValuePair<string[], TraceListener>(categories, listener));
            }
        }
    }
}
