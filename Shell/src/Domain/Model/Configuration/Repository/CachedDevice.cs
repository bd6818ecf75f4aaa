/*
 * Describes one device as stored in the settings database, keyed by its serial number, with
 * firmware, naming, connection-time and identifier fields. The data-annotation attributes set the
 * column lengths and required flags that Entity Framework applies, and CachedDeviceAccess reads
 * and writes these objects through the CachedDevices set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
	[ExcludeFromCodeCoverage]
	public class CachedDevice
	{
		/// <summary>
		/// Leaves SerialNumber, ProductName and DateCreated unset; their private setters can then
		/// be filled only from inside the class or by Entity Framework when it loads a row.
		/// </summary>
		public CachedDevice ()
		{
		}

		public CachedDevice (string serialNumber, string productName)
		{
			// Null and empty strings are both rejected with ArgumentNullException, so an empty
			// serial number never becomes the key.
			if (string.IsNullOrEmpty (serialNumber)) {
				throw new ArgumentNullException ("serialNumber");
			}

			if (string.IsNullOrEmpty (productName)) {
				throw new ArgumentNullException ("productName");
			}

			this.SerialNumber = serialNumber;
			this.ProductName = productName;
			// Local time at construction; it cannot be changed afterwards from outside the class.
			DateCreated = DateTime.Now;
		}

		[StringLength (80, MinimumLength = 2)]
		[Key]
		public string SerialNumber {
			get;
			private set;
		}

		[StringLength (60)]
		public string FirmwareVersion {
			get;
			set;
		}

		[StringLength (60)]
		public string LatestFirmwareVersion {
			get;
			set;
		}

		[StringLength (200)]
		public string LatestFirmwareVersionReleaseNoteUrl {
			get;
			set;
		}

		[StringLength (60)]
		public string CustomName {
			get;
			set;
		}

		[StringLength (60)]
		public string AudioName {
			get;
			set;
		}

		[StringLength (60)]
		[Required]
		public string ProductName {
			get;
			private set;
		}

		[Required]
		public DateTime DateCreated {
			get;
			private set;
		}

		[Required]
		public DateTime LastDateConnected {
			get;
			set;
		}

		[Required]
		public DateTime LastDateUsbDisconnected {
			get;
			set;
		}

        [Required]
        public Boolean SupportsFirmwareVersion {
			get;
			set;
		}

		[Required]
		public Boolean IsNpsRated {
			get;
			set;
		}

		[Required]
		public Boolean IsUpdateAvailable {
			get;
			set;
		}

		public int? ProductId {
			get;
			set;
		}

		public int? ProductTypeId {
			get;
			set;
		}

		public int? VendorId {
			get;
			set;
		}

        public int? MajorType {
            get;
            set;
        }

        public int? SubType {
            get;
            set;
        }

		/// <summary>
		/// Virtual so Entity Framework can load the related devices lazily; the entries are other
		/// CachedDevice rows.
		/// </summary>
		public virtual ICollection<CachedDevice> PairingList { get; set; }
	}
}
