/*
 * Declares an offline device scanner with a Start method, a read-only collection of current
 * devices, and an added or removed event that carries each device's info.
 */
using System.Collections.ObjectModel;

namespace Shell.Domain.Model.OfflineDeviceScanner {
	public delegate void OfflineDevicesChangedHandler(OfflineDeviceInfo offlineDeviceInfo);

	public interface IOfflineDeviceScanner {
		event OfflineDevicesChangedHandler DeviceAdded;
		event OfflineDevicesChangedHandler DeviceRemoved;

		ReadOnlyCollection<OfflineDeviceInfo> OfflineDevices { get; }
		void Start();
	}
}
