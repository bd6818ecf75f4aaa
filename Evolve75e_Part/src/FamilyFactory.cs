using DevicePluginInterface;
using GnProtocol;
using System;
using System.ComponentModel.Composition;
using System.Reflection;
using UsbHidDevice;

namespace Evolve75e_Part
{
    /// <summary>
    /// This is the Soprano DeviceFamilyFactoryPart implementation where we provide the logic to determine, if a given
    /// device ID can be handled by our part and the logic to instantiate an IDevicePlugin instance for a given device ID.
    /// </summary>
    [Export(typeof(DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart))]
    class FamilyFactory : DeviceFamilyFactoryPartInterface.IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Provides an id that identifies this factory type
        /// </summary>
        public Guid Id { get { return new Guid("3B275192-34A8-47A3-9351-B312FBB0FD1B"); } }

        /// <summary>
        /// Provides factory type version (of this assembly)
        /// </summary>
        public Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }

        /// <summary>
        /// This method evaluates whether or not we can provide an functional device behind the given device id.
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            // Identifies a USB.HID device
            var uId = deviceId as UsbDeviceIdentifier;
            // Only vendor 0x0B0E qualifies; any other vendor falls through to the offline and
            // child checks below, which a UsbDeviceIdentifier never matches, so it ends as false.
            if (uId != null && uId.VendorId == 0x0B0E)
            {
                switch (uId.ProductId)
                {
                    case 0x246C:
                    case 0x246D:
                    case 0x246E:
                        return true;
                }
            }

            // Identifies a device YET NOT TO BE CREATED - consisting of what the detection can return
            var od = deviceId as OfflineDeviceIdentifier;
            // An offline identifier is settled entirely in this block and never reaches the child
            // device check, because of the return false at its end.
            if (od != null)
            {
                // Identifies the USB.HID device
                if ((od.VendorId != null) && (od.ProductId != null) && od.VendorId == 0x0B0E)
                {
                    // The same three product IDs as the live USB check, so a device recognised
                    // offline is also recognised once it is connected.
                    switch (od.ProductId)
                    {
                        case 0x246C:
                        case 0x246D:
                        case 0x246E:
                            return true;
                    }
                }

                // Identifies the child GnProtocol device
                if ((od.MajorType != null) && (od.SubType != null))
                {
                    // Either the USB codes or the protocol type is enough; both pairs are
                    // nullable, so a detection that filled in only one pair can still match.
                    if (od.MajorType == 0x1 && od.SubType == 0x3e)
                    {
                        return true;
                    }
                }

                return false;
            }

            // Identifies a GnProtocol device
            var cId = deviceId as ChildDeviceIdentifier;
            if (cId != null)
            {
                // Identifies the child GnProtocol device
                if (cId.ChildDeviceMajorType != null && cId.ChildDeviceMajorType == 0x1)
                {
                    // Both major type 0x1 and sub type 0x3e must be present; a null in either one
                    // means no match.
                    if (cId.ChildDeviceSubType != null && cId.ChildDeviceSubType == 0x3e)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This method returns a supported IDevicePlugin new instance for the given device id (and NULL if not supported).
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns>A supported IDevicePlugin new instance for the given device id (and NULL if not supported)</returns>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin result = null;

            // Returns null, not an exception, for identifiers this factory does not recognise.
            if (CanCreateInstance(deviceId))
            {
                // UsbHidDeviceIdentifierEx is tested before UsbDeviceIdentifier so the more
                // specific constructor is chosen when both tests would hold; reordering these
                // branches changes which PluginDevice constructor runs.
                if (deviceId is UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx)
                {
                    result = new PluginDevice((UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx)deviceId);
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    result = new PluginDevice((UsbDeviceIdentifier)deviceId);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    result = new PluginDevice((OfflineDeviceIdentifier)deviceId);
                }
                else if (deviceId is ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)
                {
                    // A ChildDeviceIdentifier accepted above that is not the Ex subtype matches no
                    // branch, so the result stays null even though CanCreateInstance returned
                    // true.
                    result = new PluginDevice((ChildDeviceIdentifierEx.ChildDeviceIdentifierEx)deviceId);
                }
            }

            return result;
        }
    }
}
