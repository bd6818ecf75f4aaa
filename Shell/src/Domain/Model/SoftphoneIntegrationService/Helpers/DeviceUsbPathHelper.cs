using System.Collections.Generic;
using System.Linq;
using UsbDeviceInfo;

namespace Shell.Domain.Model.SoftphoneIntegrationService.Helpers
{
    public static class DeviceUsbPathHelper
    {
        /// <summary>
        /// HID usage page of the telephony (dialing) top-level collection.
        /// </summary>
        private const int TelephonyUsagePage = 0x0B;

        /// <summary>
        /// The device paths of the device's telephony top-level collections, or null when it has
        /// none.
        /// </summary>
        public static List<string> TelephonyDeviceUsbPaths(UsbHidDeviceInfo deviceInfo)
        {
            var paths = deviceInfo.TopLevelCollections
                .Where(topLevelCollection => topLevelCollection.MainUsagePage == TelephonyUsagePage)
                .Select(topLevelCollection => topLevelCollection.DevicePath)
                .ToList();

            return paths.Count > 0 ? paths : null;
        }
    }
}
