using System.Collections.Generic;

namespace ChildDeviceScannerInterface
{
    public delegate void ChildDevicesChangedHandler(ChildDeviceInfo deviceInfo);

    /// <summary>
    /// Reports the wireless devices connected behind the maker's dongles.
    /// </summary>
    public interface IChildDeviceScanner
    {
        event ChildDevicesChangedHandler ChildDeviceConnected;

        event ChildDevicesChangedHandler ChildDeviceDisconnected;

        IEnumerable<ChildDeviceInfo> ConnectedChildDevices { get; }
    }
}
