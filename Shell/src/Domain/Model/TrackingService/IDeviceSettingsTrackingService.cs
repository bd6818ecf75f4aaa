/*
 * Tracks devices by id, sets their settings by name and value, and applies settings for each
 * device.
 */
namespace Shell.Domain.Model.TrackingService {
	public interface IDeviceSettingsTrackingService {
		void AddDevice(TrackingDevice device);
		void RemoveDevice(int deviceId);

		void SetSetting(int deviceId, string settingName, string newValue);
		void ApplySettings(int deviceId);
	}
}
