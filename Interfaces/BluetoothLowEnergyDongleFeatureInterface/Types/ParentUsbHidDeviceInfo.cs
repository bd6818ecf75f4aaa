/*
 * Describes the USB HID dongle that a Bluetooth device is paired with: its USB ids, name, firmware
 * version, serial number, instance id and top-level collections.
 */
using System;
using System.Collections.Generic;
using UsbDeviceInfo;

namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    public class ParentUsbHidDeviceInfo
    {
        /// <summary>
        /// The list is only created here, so TopLevelCollections is never null and is filled by
        /// adding to it.
        /// </summary>
        public ParentUsbHidDeviceInfo()
        {
            this.TopLevelCollections = new List<UsbHidDeviceInterfaceInfo>();
        }

        public int VendorId { get; set; }

        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public Version FirmwareVersion { get; set; }

        public string SerialNumber { get; set; }

        public string DeviceInstanceId { get; set; }

        public IList<UsbHidDeviceInterfaceInfo> TopLevelCollections { get; private set; }
    }
}
