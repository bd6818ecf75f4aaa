/*
 * Turns Enterprise Library log messages into calls on an EQATEC analytics monitor. WriteLine
 * parses bracketed command strings such as "[Start]" or "[Track:Name]" and creates, stops or
 * forwards to one shared monitor under a lock. TraceData routes log entries: an entry whose
 * message is "[Exception]" is reported as a tracked exception, while other entries are formatted
 * and fed through WriteLine, or passed to the base class when no formatter is set. Tracking
 * commands take effect only between a "[Start]" and a "[Stop]", because outside that span the
 * monitor is null and they are dropped.
 */
using System;

using System.Diagnostics;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.EnterpriseLibrary.Logging.TraceListeners;
using Microsoft.Practices.EnterpriseLibrary.Logging.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Common.Configuration;
using EQATEC.Analytics.Monitor;
 

namespace TraceListenerExtension
{
    /// <summary>
    /// The attribute lets Enterprise Library configuration declare this class as a custom trace
    /// listener.
    /// </summary>
    [ConfigurationElementType(typeof(CustomTraceListenerData))]
    public class RITraceListener : CustomTraceListener
    {
        /// <summary>
        /// Key passed to the factory each time a "[Start]" command creates a monitor.
        /// </summary>
        private const string EQATECANALYTICS_PRODUCTKEY = "YOUR_PRODUCT_KEY";

        /// <summary>
        /// Guards every read and write of analyticsMonitor, both in WriteLine and in the exception
        /// path of TraceData.
        /// </summary>
        private object lockObject = new Object();

        /// <summary>
        /// Null until "[Start]" and again after "[Stop]"; every track command checks it and does
        /// nothing while it is null.
        /// </summary>
        private IAnalyticsMonitor analyticsMonitor;

        public override void Write(string message)
        {
            // No text is buffered, so each Write call is parsed as a complete command on its own.
            WriteLine(message);
        }

        public override void WriteLine(string message)
        {
            lock (lockObject)
            {
                // Only an exact match counts, and a repeated "[Start]" keeps the running monitor
                // instead of creating a second one.
                if (message == "[Start]")
                {
                    if (analyticsMonitor == null)
                    {
                        analyticsMonitor = AnalyticsMonitorFactory.CreateMonitor(EQATECANALYTICS_PRODUCTKEY);
                        analyticsMonitor.Start();
                    }
                }
                else if (message == "[Stop]")
                {
                    if (analyticsMonitor != null)
                    {
                        analyticsMonitor.Stop();
                        analyticsMonitor = null;
                    }
                }
                else if (message.StartsWith("[Track:") && message.EndsWith("]"))
                {
                    // Removing the 7 characters of "[Track:" and then the closing "]" turns
                    // "[Track:Open]" into "Open"; "[Track:]" yields an empty name.
                    String command = message.Remove(0, 7);
                    command = command.Remove(command.Length - 1);

                    if (analyticsMonitor != null)
                    {
                        analyticsMonitor.TrackFeature(command);
                    }
                }
                else if (message.StartsWith("[TrackValue:") && message.EndsWith("]"))
                {
                    // Removing the 12 characters of "[TrackValue:" and the closing "]" turns
                    // "[TrackValue:Size,42]" into "Size,42", which splits into "Size" and "42".
                    String parameter = message.Remove(0, 12);
                    parameter = parameter.Remove(parameter.Length - 1);

                    String[] nameValuePair = parameter.Split(',');

                    // A missing comma gives one part and an extra comma gives three or more;
                    // either way the message is dropped.
                    if (analyticsMonitor != null && nameValuePair.Length == 2)
                    {
                        try
                        {
                            // A value that is not a number, such as "Size,abc", or one out of
                            // Int32's range is caught below and not tracked.
                            Int32 value = Convert.ToInt32(nameValuePair[1]);
                            analyticsMonitor.TrackFeatureValue(nameValuePair[0], value);
                        }
                        catch (FormatException)
                        {
                        }
                        catch (OverflowException)
                        {
                        }
                    }
                }
                else if (message.StartsWith("[TrackTimingStart:") && message.EndsWith("]"))
                {
                    // "[TrackTimingStart:Load]" yields "Load"; the counts 17 and 19 below are the
                    // prefix lengths for the stop and cancel commands.
                    String command = message.Remove(0, 18);
                    command = command.Remove(command.Length - 1);

                    if (analyticsMonitor != null)
                    {
                        analyticsMonitor.TrackFeatureStart(command);
                    }
                }
                else if (message.StartsWith("[TrackTimingStop:") && message.EndsWith("]"))
                {
                    String command = message.Remove(0, 17);
                    command = command.Remove(command.Length - 1);

                    if (analyticsMonitor != null)
                    {
                        analyticsMonitor.TrackFeatureStop(command);
                    }
                }
                else if (message.StartsWith("[TrackTimingCancel:") && message.EndsWith("]"))
                {
                    String command = message.Remove(0, 19);
                    command = command.Remove(command.Length - 1);

                    if (analyticsMonitor != null)
                    {
                        analyticsMonitor.TrackFeatureCancel(command);
                    }
                }
            }
        }

        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            // A null Filter lets every event through; otherwise only the data object is given to
            // ShouldTrace.
            if ((Filter == null) || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
            {

                // Only LogEntry objects get command handling; any other data goes straight to the
                // base TraceData.
                LogEntry logEntry = data as LogEntry;

                if (logEntry != null)
                {

                    if (logEntry.Message == "[Exception]")
                    {

                        // If either key is missing, or the values are not an Exception and a
                        // string, nothing is tracked, yet the return below still keeps the entry
                        // out of any other output.
                        if (logEntry.ExtendedProperties.ContainsKey("Exception") && logEntry.ExtendedProperties.ContainsKey("Description"))
                        {
                            var exception = logEntry.ExtendedProperties["Exception"] as Exception;
                            var description = logEntry.ExtendedProperties["Description"] as string;

                            // Under the lock of WriteLine, so a [Stop] cannot null the monitor
                            // between the check and the call.
                            lock (lockObject)
                            {
                                if (this.analyticsMonitor != null && exception != null && description != null)
                                {
                                    this.analyticsMonitor.TrackException(exception, description);
                                }
                            }
                        }
                        return;
                    }
                    else if (this.Formatter != null)
                    {
                        // The formatted text goes to the command parser, so only output that
                        // exactly forms a command affects the monitor; any other text is ignored.
                        WriteLine(this.Formatter.Format(logEntry));
                    }
                    else
                    {
                        base.TraceData(eventCache, source, eventType, id, logEntry);
                    }
                }
                else
                {
                    base.TraceData(eventCache, source, eventType, id, data);
                }
            }
        }
    }
}
