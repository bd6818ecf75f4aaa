using System.Collections.Generic;
using Shell.Technical_Services;

namespace Shell.Domain.Model.TrackingService
{
    /// <summary>
    /// Keeps a TrackingDevice per device id. It is called from the work queue and from the merge
    /// service's events, so every member takes the lock.
    /// </summary>
    public class DeviceSettingsTrackingService : IDeviceSettingsTrackingService
    {
        private readonly Dictionary<int, TrackingDevice> devices = new Dictionary<int, TrackingDevice>();

        /// <summary>
        /// Each TrackingDevice writes through the logger it was given; this one is the same
        /// logger in DomainService.
        /// </summary>
        public DeviceSettingsTrackingService(ILoggerWrapper logger)
        {
        }

        /// <summary>
        /// A device added again replaces the earlier entry, with the settings it now has.
        /// </summary>
        public void AddDevice(TrackingDevice device)
        {
            lock (devices)
            {
                devices[device.DeviceId] = device;
            }
        }

        public void RemoveDevice(int deviceId)
        {
            lock (devices)
            {
                devices.Remove(deviceId);
            }
        }

        public void SetSetting(int deviceId, string settingName, string newValue)
        {
            lock (devices)
            {
                TrackingDevice device;
                if (devices.TryGetValue(deviceId, out device))
                {
                    device.SetSetting(settingName, newValue);
                }
            }
        }

        public void ApplySettings(int deviceId)
        {
            lock (devices)
            {
                TrackingDevice device;
                if (devices.TryGetValue(deviceId, out device))
                {
                    device.ApplySettings();
                }
            }
        }
    }
}
