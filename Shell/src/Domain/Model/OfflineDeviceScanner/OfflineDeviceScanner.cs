/*
 * Keeps a list of offline devices that mirrors the configuration's device cache. Start copies
 * every cached device model into the list and then subscribes to the cache's add and delete
 * events. Each handler changes the list while holding its lock, then raises DeviceAdded or
 * DeviceRemoved after releasing it, so subscribers run without the lock held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;

namespace Shell.Domain.Model.OfflineDeviceScanner {
	/// <summary>
	/// Reports the configuration's cached devices as offline devices: the cache at Start, then each
	/// device the cache adds or deletes.
	/// </summary>
	public class OfflineDeviceScanner : IOfflineDeviceScanner {
		private readonly IConfiguration configuration;
		/// <summary>
		/// Start, both event handlers and the OfflineDevices getter all lock on this list itself.
		/// </summary>
		private readonly List<OfflineDeviceInfo> offlineDevices = new List<OfflineDeviceInfo>();

		public OfflineDeviceScanner(IConfiguration configuration) {
			this.configuration = configuration;
		}

		public event OfflineDevicesChangedHandler DeviceAdded;
		public event OfflineDevicesChangedHandler DeviceRemoved;

		public ReadOnlyCollection<OfflineDeviceInfo> OfflineDevices {
			get {
				lock (this.offlineDevices) {
					// A copy is handed out, so callers can enumerate it while cache events keep
					// changing the list.
					return this.offlineDevices.ToList().AsReadOnly();
				}
			}
		}

		public void Start() {
			lock (this.offlineDevices) {
				this.offlineDevices.AddRange(this.configuration.GetAllCachedDeviceModels().Select(ToOfflineDeviceInfo));
			}

			this.configuration.CachedDeviceAdded += this.OnCachedDeviceAdded;
			this.configuration.CachedDeviceDeleted += this.OnCachedDeviceDeleted;
		}

		private void OnCachedDeviceAdded(CachedDeviceModel cachedDevice) {
			OfflineDeviceInfo deviceInfo = ToOfflineDeviceInfo(cachedDevice);
			lock (this.offlineDevices) {
				this.offlineDevices.Add(deviceInfo);
			}

			this.DeviceAdded?.Invoke(deviceInfo);
		}

		private void OnCachedDeviceDeleted(CachedDeviceModel cachedDevice) {
			OfflineDeviceInfo deviceInfo;
			lock (this.offlineDevices) {
				// The first entry with the same serial number is removed. When none matches, a new
				// conversion is made instead. List.Remove then finds nothing, because this class
				// does not override Equals. DeviceRemoved is still raised with that converted
				// device.
				deviceInfo = this.offlineDevices.FirstOrDefault(d => d.SerialNumber == cachedDevice.SerialNumber) ?? ToOfflineDeviceInfo(cachedDevice);
				this.offlineDevices.Remove(deviceInfo);
			}

			this.DeviceRemoved?.Invoke(deviceInfo);
		}

		private static OfflineDeviceInfo ToOfflineDeviceInfo(CachedDeviceModel cachedDevice) {
			Version firmwareVersion;
			// A null or unparsable firmware string gives a null FirmwareVersion. For example,
			// "1.2.3" becomes 1.2.3, but "7" gives null because Version needs at least a major and
			// a minor part.
			return new OfflineDeviceInfo {
				SerialNumber = cachedDevice.SerialNumber,
				ProductName = cachedDevice.ProductName,
				FirmwareVersion = Version.TryParse(cachedDevice.FirmwareVersion, out firmwareVersion) ? firmwareVersion : null,
				SupportsFirmwareVersion = cachedDevice.SupportsFirmwareVersion,
				VendorId = cachedDevice.VendorId,
				ProductId = cachedDevice.ProductId,
				MajorType = cachedDevice.MajorType,
				SubType = cachedDevice.SubType
			};
		}
	}
}
