using System.Collections.Generic;
using Shell.Technical_Services;

namespace Shell.Domain.Model.TrackingService
{
    /// <summary>
    /// One device's settings as last applied, and the changes staged since. Applying writes each
    /// staged value that differs from the applied one as a "RI" tag, for example
    /// "[Track:Setting: My Headset - Ringer.Off]".
    /// </summary>
    public class TrackingDevice
    {
        private readonly Dictionary<string, string> appliedSettings;
        private readonly Dictionary<string, string> stagedSettings = new Dictionary<string, string>();
        private readonly ILoggerWrapper logger;

        public TrackingDevice(int deviceId, string productName, IDictionary<string, string> settings, ILoggerWrapper logger)
        {
            DeviceId = deviceId;
            ProductName = productName;
            appliedSettings = new Dictionary<string, string>(settings);
            this.logger = logger;
        }

        public int DeviceId { get; private set; }

        public string ProductName { get; private set; }

        /// <summary>
        /// A later change of the same setting replaces the earlier one.
        /// </summary>
        public void SetSetting(string settingName, string newValue)
        {
            stagedSettings[settingName] = newValue;
        }

        public void ApplySettings()
        {
            foreach (var setting in stagedSettings)
            {
                string appliedValue;
                if (appliedSettings.TryGetValue(setting.Key, out appliedValue) && appliedValue == setting.Value)
                {
                    continue;
                }

                logger.Write(string.Format("[Track:Setting: {0} - {1}.{2}]", ProductName, setting.Key, setting.Value), "RI");
                appliedSettings[setting.Key] = setting.Value;
            }

            stagedSettings.Clear();
        }
    }
}
