using UsbDeviceInfo;

namespace ChildDeviceScannerInterface
{
    /// <summary>
    /// One wireless device connected behind a dongle (the parent device).
    /// </summary>
    public class ChildDeviceInfo
    {
        public ChildDeviceInfo(string childDeviceName, bool childDeviceSupportsGnProtocol, int? childDeviceMajorType, int? childDeviceSubType, string childDeviceSerialNumber, UsbHidDeviceInfo parentDeviceInfo)
        {
            this.ChildDeviceName = childDeviceName;
            this.ChildDeviceSupportsGnProtocol = childDeviceSupportsGnProtocol;
            this.ChildDeviceMajorType = childDeviceMajorType;
            this.ChildDeviceSubType = childDeviceSubType;
            this.ChildDeviceSerialNumber = childDeviceSerialNumber;
            this.ParentDeviceInfo = parentDeviceInfo;

            // Unless the scanner knows a shorter fixed part, the parent's whole serial number is it.
            this.ParentDeviceSerialNumberFixedPartLength = parentDeviceInfo.SerialNumber == null ? 0 : parentDeviceInfo.SerialNumber.Length;
        }

        public string ChildDeviceName { get; private set; }

        public bool ChildDeviceSupportsGnProtocol { get; private set; }

        public int? ChildDeviceMajorType { get; private set; }

        public int? ChildDeviceSubType { get; private set; }

        public string ChildDeviceSerialNumber { get; private set; }

        public UsbHidDeviceInfo ParentDeviceInfo { get; private set; }

        /// <summary>
        /// How many leading characters of the parent's serial number identify the parent, i.e.
        /// match the serial number of the parent's plugin.
        /// </summary>
        public int ParentDeviceSerialNumberFixedPartLength { get; set; }
    }
}
