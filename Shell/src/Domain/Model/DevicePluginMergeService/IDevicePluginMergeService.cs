/*
 * Defines a merged view of device plugins. IDevicePluginAdapter combines the base plugin contract,
 * disposal and property-change notification with a set of feature interfaces, and adds boolean
 * Supports flags for many of those features. IDevicePluginMergeService holds the list of adapters
 * and raises events as adapters are added, removed or updated, with a separate event for virgin
 * plugins.
 */
using AudioLinkFeatureInterface;
using BatteryStatusFeatureInterface;
using BluetoothDongleFeatureInterface;
using CallManagerFeatureInterface;
using CommunicationLinkFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using Shell.Domain.Types;
using System;
using System.Collections.Generic;
using ApplySettingsAsyncFeatureInterface;

namespace Shell.Domain.Model.DevicePluginMergeService {
	/// <summary>
	/// Implementing all of these interfaces lets one adapter type stand for any device. The
	/// Supports properties and HasCustomName are declared separately from that inheritance.
	/// </summary>
	public interface IDevicePluginAdapter : IDevicePlugin,
		IDisposable,
		System.ComponentModel.INotifyPropertyChanged,
		IBluetoothDongleFeature,
		IBatteryStatusFeature,
		ICallManagerFeature,
		IFirmwareUpdateFeature,
		IFirmwareUpdateOtaFeature,
		IDockableHeadsetFeature,
		IAudioLinkFeature,
		ICommunicationLinkFeature,
		ICustomNameFeature,
		IDiagnosticsDataFeature,
		IConnectedHeadsetFeature,
		IApplySettingsAsyncFeature {

		bool HasContext(DevicePluginAdapter.ContextType contextType);
		bool HasCustomName { get; }
		bool IsEnabler { get; }
		bool IsBleEnabler { get; }
		/// <summary>
		/// Unlike IsEnabler and IsBleEnabler, these flags have setters, so code outside the adapter
		/// can change them.
		/// </summary>
		bool IsBleEnablerConnectable { get; set; }
		bool IsNpsRated { get; set; }
		bool IsUpdateAvailable { get; set; }

		bool SupportsCallManager { get; }
		bool SupportsConnectedHeadset { get; }
		bool SupportsFirmwareUpdate { get; }
		bool SupportsFirmwareUpdateOta { get; }
		bool SupportsDockedHeadset { get; }
		bool SupportsBatteryStatus { get; }
		bool SupportsAudioLink { get; }
		bool SupportsCommunicationLink { get; }
		bool SupportsConnectToBleEnabler { get; set; }
		bool SupportsApplySettingsAsync { get; }

		/// <summary>
		/// These identifiers are nullable, so an adapter may report no value for any of them.
		/// </summary>
		int? VendorId { get; }
		int? ProductId { get; }
		int? MajorType { get; }
		int? Identifier { get; }
		string SkuId { get; }
		string UsbDevicePath { get; }
		/// <summary>
		/// The latest firmware version and its release-note link are settable, so they can be
		/// assigned from outside the adapter.
		/// </summary>
		Version LatestFirmwareVersion { get; set; }
		Uri LatestFirmwareVersionReleaseNoteUrl { get; set; }
		DateTime DateCreated { get; }
		DateTime LastDateConnected { get; }

		IDevicePlugin Enabler { get; }
		IList<PairedDevice> PairingList { get; }

		void DeleteCachedInstance();
	}

	/// <summary>
	/// Shares its name with the DevicePluginHandler in the DevicePluginService namespace, but this
	/// one takes an adapter instead of a raw plugin.
	/// </summary>
	public delegate void DevicePluginHandler(IDevicePluginAdapter devicePlugins);

	public interface IDevicePluginMergeService {
		IList<IDevicePluginAdapter> DevicePlugins { get; }

		event DevicePluginHandler VirginDevicePluginAdded;
		event DevicePluginHandler DevicePluginAdded;
		event DevicePluginHandler DevicePluginRemoved;
		event DevicePluginHandler DevicePluginUpdated;

		void Initialize();
		string GetFreeDeviceSerialNumber(string productName);
	}
}
