// Stand-in for the EQATEC analytics monitor (not served by any registry). It sends nothing
// anywhere: it writes what it is told to its own log, a file in the temporary folder, and keeps
// the lines in Log.
using System;
using System.Collections.Generic;
using System.IO;

namespace EQATEC.Analytics.Monitor
{
    public interface IAnalyticsMonitor
    {
        void Start();

        void Stop();

        void TrackFeature(string featureName);

        void TrackFeatureValue(string featureName, long trackedValue);

        void TrackFeatureStart(string featureName);

        void TrackFeatureStop(string featureName);

        void TrackFeatureCancel(string featureName);

        void TrackException(Exception exception, string contextMessage);
    }

    public static class AnalyticsMonitorFactory
    {
        /// <summary>
        /// Every line that any monitor wrote, oldest first.
        /// </summary>
        public static readonly List<string> Log = new List<string>();

        public static IAnalyticsMonitor CreateMonitor(string productId)
        {
            return new AnalyticsMonitor(productId);
        }

        private class AnalyticsMonitor : IAnalyticsMonitor
        {
            private readonly string productId;

            public AnalyticsMonitor(string productId)
            {
                this.productId = productId;
            }

            public void Start() { this.Write("Start"); }

            public void Stop() { this.Write("Stop"); }

            public void TrackFeature(string featureName) { this.Write("Feature " + featureName); }

            public void TrackFeatureValue(string featureName, long trackedValue) { this.Write("FeatureValue " + featureName + "=" + trackedValue); }

            public void TrackFeatureStart(string featureName) { this.Write("FeatureStart " + featureName); }

            public void TrackFeatureStop(string featureName) { this.Write("FeatureStop " + featureName); }

            public void TrackFeatureCancel(string featureName) { this.Write("FeatureCancel " + featureName); }

            public void TrackException(Exception exception, string contextMessage) { this.Write("Exception " + contextMessage + ": " + exception.Message); }

            /// <summary>
            /// This only records the line locally. The EQATEC monitor sends what it tracks to its
            /// analytics service instead.
            /// </summary>
            private void Write(string line)
            {
                lock (Log)
                {
                    Log.Add(line);
                    try
                    {
                        File.AppendAllText(Path.Combine(Path.GetTempPath(), "AnalyticsMonitor.log"), string.Format("{0:u} {1} {2}{3}", DateTime.Now, this.productId, line, System.Environment.NewLine));
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }
    }
}
