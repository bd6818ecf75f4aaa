using System;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Creates the firmware updaters. Each updater checks its preconditions when it is created;
    /// read PreconditionStatus, subscribe to ProgressChanged, then call StartUpdate.
    /// </summary>
    public static class FirmwareUpdaterFactory
    {
        /// <summary>
        /// Over-the-air update of a headset through a dongle, from a .dfu or .zip file.
        /// </summary>
        public static IFirmwareUpdater CreateCsrOtaFirmwareUpdater(IDevice dongleDevice, string firmwareFile, IOtaDevice otaDevice)
        {
            return new CsrOtaFirmwareUpdater(dongleDevice, firmwareFile, otaDevice);
        }

        /// <summary>
        /// USB DFU update of a base station and its headset from a .zip file. The optional action
        /// runs when the base's Bluetooth processor has been detected in firmware update mode.
        /// </summary>
        public static IFirmwareUpdater CreateCsrStmFirmwareUpdater(IDevice device, string firmwareFile, Action dfuModeAction = null)
        {
            return new CsrStmFirmwareUpdater(device, firmwareFile, dfuModeAction);
        }

        /// <summary>
        /// Recovery update of a base station that is already in firmware update mode.
        /// </summary>
        public static IFirmwareUpdater CreateCsrStmRecoveryFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
        {
            return new CsrStmFirmwareUpdater(device, firmwareFile);
        }

        /// <summary>
        /// Over-the-air update of a USB device from a .dfu or .zip file.
        /// </summary>
        /// <param name="dfuPid">The device's product id in firmware update mode.</param>
        /// <param name="gnpAddress">The GNP address of the update target.</param>
        public static IFirmwareUpdater CreateCsrUsbOtaFirmwareUpdater(IDevice device, string firmwareFile, int dfuPid, int gnpAddress)
        {
            return new CsrUsbOtaFirmwareUpdater(device, firmwareFile, dfuPid, gnpAddress);
        }
    }
}
