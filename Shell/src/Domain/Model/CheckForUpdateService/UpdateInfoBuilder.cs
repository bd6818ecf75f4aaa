/*
 * Turns update state into ProductUpdateInfo records: one per device, taken from the firmware check
 * results stored on the adapter, and one for the application, taken from the DirectUpdateInfo
 * saved in configuration.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Types;

namespace Shell.Domain.Model.CheckForUpdateService
{
    [ExcludeFromCodeCoverage]
    public static class UpdateInfoBuilder
    {
        /// <summary>
        /// The Id is the adapter's hash code. HasReleaseNote is false whenever the last firmware
        /// check cleared the release-note URL, which happens when no update is announced.
        /// </summary>
        public static ProductUpdateInfo BuildDeviceProductUpdateInfo(IDevicePluginAdapter device)
        {
            return new ProductUpdateInfo()
            {
                Id = device.GetHashCode(),
                ProductName = device.ProductName,
                IsUpdateAvailable = device.IsUpdateAvailable,
                HasReleaseNote = (device.LatestFirmwareVersionReleaseNoteUrl != null) ? true : false
            };
        }

        /// <summary>
        /// HasReleaseNote is always true here, whether or not a release-note URL is stored.
        /// </summary>
        public static ProductUpdateInfo BuildApplicationProductInfo(IConfiguration configuration)
        {
            return new ProductUpdateInfo()
            {
                IsApplicationUpdate = true,
                IsUpdateAvailable = configuration.DirectUpdateInfo.IsUpdateAvailable,
                ProductName = configuration.ProductName,
                HasReleaseNote = true
            };
        }
    }
}
