using System.Collections.Generic;
using DevicePluginInterface;

namespace UsbHidDeviceIdentifierEx
{
    /// <summary>
    /// A HID device identifier that also lists all the device's top-level collections.
    /// </summary>
    public class UsbHidDeviceIdentifierEx : UsbHidDeviceIdentifier
    {
        public UsbHidDeviceIdentifierEx()
        {
            this.TopLevelCollections = new List<TopLevelCollection>();
        }

        public IList<TopLevelCollection> TopLevelCollections { get; private set; }
    }
}
