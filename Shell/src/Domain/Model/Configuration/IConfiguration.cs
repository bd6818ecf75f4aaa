/*
 * Declares the application's configuration contract. It exposes read-only product and behaviour
 * flags. General settings and direct update info can be read and saved. Cached device records
 * support add, update, delete and list operations. Changes are announced through events, with one
 * event for each kind of cached-device change that carries the affected model.
 */
using Shell.Domain.Model.Configuration.ConfigurationModels;
using System;
using System.Collections.Generic;

namespace Shell.Domain.Model.Configuration {
	public delegate void ConfigurationChangedHandler();
	public delegate void CachedDeviceChangedHandler(CachedDeviceModel cachedDeviceDto);
	public delegate void DirectUpdateInfoChangedHandler();

	public interface IConfiguration {
		string ProductName { get; }
		Version ProductVersion { get; }
		bool Visible { get; }
		bool XpressDeployed { get; }
		bool ShowExceptions { get; }
		bool EnableProductRegistrationForm { get; }
		Guid PreferredSoftphoneId { get; }
		bool EnableResetDevicePassword { get; }
		bool AllSoftphoneIntegrations { get; }
		TimeSpan UpdateCheckInterval { get; }

		GeneralSettingsModel GeneralSettings { get; }
		void SaveGeneralSettings(GeneralSettingsModel model);
		GeneralSettingsModel LoadGeneralSettings();

		DirectUpdateInfoModel DirectUpdateInfo { get; }
		void SaveDirectUpdateInfo(DirectUpdateInfoModel updateInfo);

		/// <summary>
		/// Each cached-device operation takes a whole model rather than a key.
		/// </summary>
		void AddCachedDevice(CachedDeviceModel model);
		void UpdateCachedDevice(CachedDeviceModel model);
		void DeleteCachedDevice(CachedDeviceModel model);
		IList<CachedDeviceModel> GetAllCachedDeviceModels();

		event ConfigurationChangedHandler ConfigurationChanged;
		event CachedDeviceChangedHandler CachedDeviceAdded;
		event CachedDeviceChangedHandler CachedDeviceDeleted;
		event CachedDeviceChangedHandler CachedDeviceUpdated;
		event DirectUpdateInfoChangedHandler DirectUpdateInfoChanged;
	}
}
