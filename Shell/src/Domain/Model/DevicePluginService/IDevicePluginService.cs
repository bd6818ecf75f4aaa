/*
 * Declares the device plugin source. It keeps USB, offline and wireless plugins in separate
 * sequences, each with its own added and removed events. Bluetooth devices are added and removed
 * by ChildDeviceInfo, with a queue flag that defaults to true.
 */
using ChildDeviceScannerInterface;
using DevicePluginInterface;
using System.Collections.Generic;

namespace Shell.Domain.Model.DevicePluginService {
	public delegate void DevicePluginHandler(IDevicePlugin devicePlugin);

	public interface IDevicePluginService {
		IEnumerable<IDevicePlugin> UsbDevicePlugins { get; }
		IEnumerable<IDevicePlugin> OfflineDevicePlugins { get; }
		IEnumerable<IDevicePlugin> WirelessDevicePlugins { get; }

		event DevicePluginHandler UsbDevicePluginAdded;
		event DevicePluginHandler UsbDevicePluginRemoved;
		event DevicePluginHandler OfflineDevicePluginAdded;
		event DevicePluginHandler OfflineDevicePluginRemoved;
		event DevicePluginHandler WirelessDevicePluginAdded;
		event DevicePluginHandler WirelessDevicePluginRemoved;

		void AddBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true);
		void RemoveBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true);

		void Initialize();
		void SoftphoneIntegrationAddedOrUpdated();
	}
}
