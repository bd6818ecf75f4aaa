/*
 * Declares the contract for a service that checks for application and device firmware updates.
 * Start and Stop control a timer whose expiry is raised as an event, and each kind of check
 * reports its completion through its own event.
 */
namespace Shell.Domain.Model.CheckForUpdateService {
	public delegate void CheckForUpdatesTimerHandler();
	public delegate void CheckForDeviceFirmwareUpdatesHandler(bool userInitiated);

	public interface ICheckForUpdateService {
		event CheckForApplicationUpdatesHandler CheckForApplicationUpdatesComplete;
		event CheckForDeviceFirmwareUpdatesHandler CheckForDeviceFirmwareUpdatesComplete;
		event CheckForUpdatesTimerHandler CheckForUpdatesTimerExpired;

		void Start();
		void Stop();

		void CheckForApplicationUpdates(bool userInitiated, DevicePluginService.IDevicePluginService devicePluginService);
		/// <summary>
		/// Firmware checks take the merge service as well as the plugin service, while application
		/// checks take only the plugin service.
		/// </summary>
		void CheckForDeviceFirmwareUpdates(bool userInitiated, DevicePluginService.IDevicePluginService devicePluginService, DevicePluginMergeService.IDevicePluginMergeService devicePluginMergeService);
	}
}
