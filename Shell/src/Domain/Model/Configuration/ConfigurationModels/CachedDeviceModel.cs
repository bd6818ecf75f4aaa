/*
 * Holds what is cached about one device: identifiers, firmware and update state, connection
 * timestamps, and the devices paired with it. Because PairingList holds more CachedDeviceModel
 * instances, records can nest into a tree.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;

namespace Shell.Domain.Model.Configuration.ConfigurationModels
{
    [ExcludeFromCodeCoverage()]
    public class CachedDeviceModel
    {
        public CachedDeviceModel()
        {
            // Starts as an empty list so callers can add pairings without a null check, though the
            // public setter can still replace it, even with null.
            PairingList = new List<CachedDeviceModel>();
        }

        public String SerialNumber { get; set; }
        public String FirmwareVersion { get; set; }
        public String LatestFirmwareVersion { get; set; }
        public String LatestFirmwareVersionReleaseNoteUrl { get; set; }
        public String CustomName { get; set; }
        public String AudioName { get; set; }
        public String ProductName { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime LastDateConnected { get; set; }
        public DateTime LastDateUsbDisconnected { get; set; }
        public Boolean SupportsFirmwareVersion { get; set; }
        public Boolean IsNpsRated { get; set; }
        public Boolean IsUpdateAvailable { get; set; }
        /// <summary>
        /// Nullable, so these identifiers may stay unset.
        /// </summary>
        public Int32? ProductId { get; set; }
        public Int32? ProductTypeId { get; set; }
        public Int32? VendorId { get; set; }
        public Int32? MajorType { get; set; }
        public Int32? SubType { get; set; }
        public IList<CachedDeviceModel> PairingList { get; set; }
    }
}
