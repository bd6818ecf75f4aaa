/*
 * Represents one connected or offline handset to the host application, exposing identity, battery,
 * docking, communication-link, diagnostics, settings and firmware-update state through several
 * feature interfaces. Construction chooses one of three setups. Offline identifiers and
 * update-mode USB devices get offline settings and no device handle. Normal-mode USB devices open
 * a device through the HID device factory, read initial state and subscribe to parameter changes.
 * Device change notifications are handled on background tasks that update fields and raise
 * PropertyChanged, and deviceAccessLock serializes battery reads against Dispose, which releases
 * the device before the factory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DevicePluginInterface;
using FenlarioHidDevice;
using BatteryStatusFeatureInterface;
using FirmwareUpdateFeatureInterface;
using CommunicationLinkFeatureInterface;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Xml.Linq;
using System.Xml;

namespace HANDSET450
{
	class PluginDevice : DevicePluginInterface.IDevicePlugin,
						 INotifyPropertyChanged,
						 IBatteryStatusFeature,
						 IDiagnosticsDataFeature,
						 ICommunicationLinkFeature,
						 IFirmwareUpdateFeature,
						 IDockableHeadsetFeature
	{
		#region Fields
		private const string HANDSET450_IMAGE = "pack://application:,,,/HANDSET450_Part;component/Resources/HANDSET450_380x380.png";
		private const string HANDSET450_THUMBNAIL = "pack://application:,,,/HANDSET450_Part;component/Resources/HANDSET450_80x80.png";
		private const string HANDSET450_PRODUCT_NAME = "Jabra HANDSET 450";
		private const int SERIAL_NUMBER_LENGTH = 10;

		/// <summary>
		/// Held while reading battery parameters and while disposing, so UpdateBatteryStatus either
		/// sees a live device or finds it null.
		/// </summary>
		internal readonly Object deviceAccessLock = new object();

        /// <summary>
        /// Set only from parameter 210 notifications; together with CommunicationLink it decides
        /// CanSetCommunicationLink.
        /// </summary>
        private bool isLineBusy = false;

		private FenlarioHidDeviceFactory jabraHidDeviceFactory;

		private readonly SettingsBase settings;
		/// <summary>
		/// Null for offline and update-mode instances and after Dispose; members that use it after
		/// construction either check for null or catch the resulting exception.
		/// </summary>
		internal DeviceApi.IDevice device;

		bool showCommunicationLinkControl = false;
		bool canSetCommunicationLink = false;
		bool communicationLink = false;
		bool isHeadsetDocked = false;

		bool isBusy = false;

		#endregion

		/// <summary>
		/// Raised by ReportExceptionFromWorkerThread when a background parameter-change task fails,
		/// because those tasks catch their own exceptions instead of throwing.
		/// </summary>
		public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

		#region Construction
		/// <summary>
		/// Constructor for an offline device (can then get firmware version and maybe serial number)
		/// </summary>
		/// <param name="id"></param>
		public PluginDevice(OfflineDeviceIdentifier id)
		{
			// No device is read here: serial and firmware come straight from the identifier, and
			// SupportsSerialNumber is set to true even if that serial is empty.
			Id = id;

			Logger.Write("HANDSET450: Creating offline device");

			// We only have the product name for now..
			ProductName = HANDSET450_PRODUCT_NAME;

			// We know serial number and firmware ..
			SerialNumber = id.SerialNumber;
			SupportsSerialNumber = true;
			FirmwareVersion = id.FirmwareVersion;
			SupportsFirmwareVersion = true;

			HasAudioName = false;
			AudioName = String.Empty;

			SoftphoneInFocus = Guid.Empty;

			settings = new SettingsOffline();
		}

		/// <summary>
		/// Constructor for a full blown device (can then dwell deep and do most anything..)
		/// </summary>
		/// <param name="id"></param>
		public PluginDevice(UsbHidDeviceIdentifier id)
		{
			Id = id;

			ProductName = HANDSET450_PRODUCT_NAME;
			SoftphoneInFocus = Guid.Empty;

			// Product 0x101A is the update-mode ID accepted by FamilyFactory. This branch opens no
			// device, so device and BatteryStatus stay null, and only firmware-update and serial
			// information is offered.
			if (id.ProductId == 0x101A)
			{
				Logger.Write("HANDSET450: Creating device instance in update mode");

				ProductName = HANDSET450_PRODUCT_NAME;
				IsInFirmwareUpdateMode = true;
				CanStartFirmwareUpdate = true;

				// The USB serial string is cut to 10 characters; if it is shorter than that or is
				// one repeated character, SupportsSerialNumber stays false.
				string realSerial = GetRealSerialNumber(id.SerialNumber, SERIAL_NUMBER_LENGTH);
				if (!String.IsNullOrEmpty(realSerial))
				{
					SupportsSerialNumber = true;
					SerialNumber = realSerial;
				}

				settings = new SettingsOffline();
			}
			else // Normal mode
			{
				// Loads the embedded parameter definitions and builds a per-user settings file
				// path under the application data folder before any device is opened.
				XDocument definitions = DeviceParametersDoc();
				string settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Jabra\Direct\HANDSET450_DeviceSettings.xml");
				Logger.Write("HANDSET450: Creating device factory");
				jabraHidDeviceFactory = new FenlarioHidDevice.FenlarioHidDeviceFactory();
				jabraHidDeviceFactory.Initialize(definitions, settingsFilePath, false); 

				Logger.Write(string.Format("HANDSET450: Creating device instance for {0}", id.DevicePath));
				device = jabraHidDeviceFactory.CreateInstance(id.DevicePath);
				if (device == null)
				{
					// No object is left for Dispose to be called on, so the factory is released here.
					jabraHidDeviceFactory.Dispose();
					throw new Exception("HANDSET450: CreateInstance could not create an instance");
				}

				FirmwareVersion = device.FirmwareVersion;
				SupportsFirmwareVersion = true;

				// BatteryStatus must exist before UpdateBatteryStatus below writes into it.
				BatteryStatus = new BatteryStatus();

				string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
				if (!String.IsNullOrEmpty(realSerialNumber))
				{
					SerialNumber = realSerialNumber;
					SupportsSerialNumber = true;
				}

				CanStartFirmwareUpdate = true;

				// isLineBusy and communicationLink are still false at this point, so this first
				// call always sets CanSetCommunicationLink to true.
				UpdateCanSetCommunicationLink();

				// If one read throws, the later assignments in the block are skipped, so a failed
				// name read leaves AudioName null and HasAudioName false.
				try
				{
					ShowCommunicationLinkControl = device.GetBooleanParameter(10004); // COMMUNICATION_LINK_SUPPORTED
					AudioName = device.GetStringParameter(4); // NAM_HEADSET_NAME
					HasAudioName = true;
				}
				catch (Exception)
				{
				}

				try
				{
					IsHeadsetDocked = device.GetBooleanParameter(3513); // EID_I_AM_DOCKED
				}
				catch (Exception e)
				{
					Logger.Write("HANDSET450: IsHeadsetDocked exception: " + e.Message);
					IsHeadsetDocked = false;
				}

				settings = new Settings(device, this);

				UpdateBatteryStatus();

				// Subscribing last means change handlers only run once settings, battery status
				// and the initial flags are in place.
				device.ParameterValueChanged += OnParameterValueChanged;
			}
		}


		private void OnParameterValueChanged(DeviceApi.IParameter sender, int parameterId, string parameterName, Object value)
		{
			// Each notification is handled on a separate task, so handlers may overlap and finish
			// out of order, and PropertyChanged is raised off the notifying thread. Failures are
			// logged and forwarded through ExceptionFromWorkerThread as non-critical.
			Task.Factory.StartNew(() =>
			{
				try
				{
					Logger.Write(string.Format("HANDSET450: OnParameterValueChanged - {0} = {1}",
																		parameterName,
																		value != null ? value.ToString() : "<null>"));
					switch (parameterId)
					{
						case 209:
							UpdateCanSetCommunicationLink();
							break;
						case 5003: // BATTERY_CHARGE_SOURCE
							UpdateBatteryStatus();
							break;
						case 251: // LED_PSEUDO_OFF_HOOK
							// A null value counts as false. The field is assigned directly, not
							// through the CommunicationLink setter, which would write parameter
							// 109 back to the device. PropertyChanged is raised even when the
							// value did not change.
							bool newValue = value != null && (bool)value;
							if (CommunicationLink != newValue)
							{
								communicationLink = newValue;
								UpdateCanSetCommunicationLink();
							}
							NotifyPropertyChanged("CommunicationLink");
							break;
						case 4000: // Handset docked
							IsHeadsetDocked = true;
							break;
						case 3999: // Handset undocked
							IsHeadsetDocked = false;
							break;
						case 210: // IN_ACTIVE_CALL
							// A null value leaves isLineBusy unchanged but still re-evaluates
							// CanSetCommunicationLink.
							if (value != null)
							{
								isLineBusy = (bool)value;
							}
							UpdateCanSetCommunicationLink();
							break;
					}
				}
				catch (Exception e)
				{
					Logger.Write("HANDSET450: OnParameterValueChanged exception: " + e.Message);
					ReportExceptionFromWorkerThread(e, false);
				}
			});
		}

		/// <summary>
		/// Reads the parameter definition XML embedded in this assembly. A missing resource throws
		/// FileNotFoundException, which escapes the normal-mode constructor before the HID factory
		/// is created.
		/// </summary>
		private static XDocument DeviceParametersDoc()
		{
			const string deviceParametersFileName = "HANDSET450.Resources.DeviceParameters.xml";
			XDocument xDoc;
			using (Stream xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(deviceParametersFileName))
			{
				if (xmlStream == null)
				{
					throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly.");
				}
				using (XmlReader xmlReader = XmlReader.Create(xmlStream))
				{
					xDoc = XDocument.Load(xmlReader);
				}
			}

			return xDoc;
		}

		#endregion

		#region Implementation of IDevicePlugin
		public DeviceIdentifier Id { get; private set; }

		public string ProductName { get; private set; }
		public bool HasAudioName { get; private set; }
		public string AudioName { get; private set; }
		public Uri ThumbnailImageUri { get { return new Uri(HANDSET450_THUMBNAIL); } }
		public Uri FullSizeImageUri { get { return new Uri(HANDSET450_IMAGE); } }

		public bool SupportsFirmwareVersion { get; private set; }
		public Version FirmwareVersion { get; private set; }

		public bool SupportsSerialNumber { get; private set; }
		public string SerialNumber { get; private set; }

		public bool SupportsSoftphoneIntegration { get { return true; } }

		public bool SupportsUsbConnection { get { return true; } }
		public bool IsUsbConnected { get { return true; } }

		public bool SupportsBluetoothConnection { get { return false; } }
		public bool IsBluetoothConnected { get { return false; } }

		public BatteryStatus BatteryStatus { get; private set; }

		public bool ShowCommunicationLinkControl
		{
			get { return showCommunicationLinkControl; }
			internal set
			{
				showCommunicationLinkControl = value;
				NotifyPropertyChanged("ShowCommunicationLinkControl");
			}
		}

		public bool CanSetCommunicationLink
		{
			get { return canSetCommunicationLink; }
			private set
			{
				canSetCommunicationLink = value;
				NotifyPropertyChanged("CanSetCommunicationLink");
			}
		}
		public bool CommunicationLink
		{
			get { return communicationLink; }
			// The setter only writes parameter 109 to the device and never updates
			// communicationLink; the stored value changes when the device reports parameter 251.
			// Failures, including a null device, are logged and swallowed.
			set
			{
				try
				{ 
					device.SetParameter(109, value); // PARAMETER_LED_PSEUDO_OFF_HOOK
				}
				catch (Exception e)
				{
					Logger.Write("HANDSET450: Set LED_PSEUDO_OFF_HOOK exception: " + e.Message);
				}
			}
		}

		public bool IsHeadsetDocked
		{
			get { return isHeadsetDocked; }
			private set
			{
				isHeadsetDocked = value;
				NotifyPropertyChanged("IsHeadsetDocked");
			}
		}

		public IDevicePluginSettings Settings { get { return settings; } }
		/// <summary>
		/// These delegate to the settings object, and the update, set and invoke paths then raise
		/// PropertyChanged for Settings; ApplySettings and ResetSettingsToDefaultValues raise
		/// nothing.
		/// </summary>
		public void UpdateSettingsFromDevice()
		{
			settings.UpdateSettingsFromDevice();
			NotifyPropertyChanged("Settings");
		}
		public void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
		{
			settings.SetSetting(id, newValue);
			NotifyPropertyChanged("Settings");
		}
		public void ApplySettings()
		{
			settings.ApplySettings();
		}
		public bool HasUnsavedChanges()
		{
			return settings.HasUnsavedChanges();
		}

		public void Invoke(Guid id)
		{
			settings.Invoke(id);
			NotifyPropertyChanged("Settings");
		}

		public List<int> ProtectedParameterIds
		{
			set { settings.ProtectedParameterIds = value; }
		}

		public bool SupportsResetSettingsToDefaultValues
		{
			get { return settings.SupportsResetSettingsToDefaultValues; }
		}

		public void ResetSettingsToDefaultValues()
		{
			settings.ResetSettingsToDefaultValues();
		}

		public void ResetDevicePassword()
		{			
			if (device != null)
			{
				// Erase (=> set all zero) the Jabra Direct UI password
				device.SetParameter(5016, new byte[16]); // PARAMETER_DIRECT_PASSWORD
			}
		}

		public List<SoftphoneInfo> AvailableSoftphones
		{
			set { settings.AvailableSoftphones = value; }
		}
		public Guid SoftphoneInFocus { get; internal set; }

		/// <summary>
		/// Returns null rather than an empty list when no device is open.
		/// </summary>
		public List<String> DiagnosticsData
		{
			get
			{
				// An instance in update mode has no device to read.
				if (IsUsbConnected && device != null)
				{
					return GetPanicLogData();
				}
				
				return null;
			}
		}	

		public bool IsBusy
		{
			get { return isBusy; }
			private set
			{
				isBusy = value;
				NotifyPropertyChanged("IsBusy");
			}
		}

		public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }
		public Uri FirmwareUpdateCheckUrl
		{
			get { return new Uri("https://firmware.example/firmwareinfo_Handset450.xml"); }
		}
		public bool CanStartFirmwareUpdate { get; private set; }
		public bool IsInFirmwareUpdateMode { get; private set; }

		#endregion


		#region Helpers

		/// <summary>
		/// Reads the level, charge source and low flag under deviceAccessLock, and the null check
		/// covers calls that arrive after Dispose. A read failure is logged without raising
		/// PropertyChanged, and any fields already written in BatteryStatus keep their new values.
		/// </summary>
		private void UpdateBatteryStatus()
		{
			try
			{
				lock (deviceAccessLock)
				{
					if (device == null)
					{
						Logger.Write("HANDSET450: UpdateBatteryStatus - Device disposed");
						return;
					}

					BatteryStatus.PercentageLevel = device.GetIntegerParameter(5000); // PARAMETER_BATTERY_LEVEL

					BatteryStatus.Charging = device.GetBooleanParameter(5002); // PARAMETER_BATTERY_CHARGE_SOURCE
					BatteryStatus.BatteryLow = device.GetBooleanParameter(5001); // PARAMETER_BATTERY_LOW

					Logger.Write(string.Format("HANDSET450: UpdateBatteryStatus - Level: {0} Charging: {1} Low: {2}",
												   	   BatteryStatus.PercentageLevel,
													   BatteryStatus.Charging,
													   BatteryStatus.BatteryLow));

					NotifyPropertyChanged("BatteryStatus");
				}
			}
			catch (Exception e)
			{
				Logger.Write("HANDSET450: UpdateBatteryStatus exception: " + e.Message);
			}
		}
        /// <summary>
        /// The link can be set unless a call is active while the link is off. For example,
        /// isLineBusy true with CommunicationLink false gives false, while isLineBusy true with
        /// CommunicationLink true gives true, so an active link stays settable.
        /// </summary>
        private void UpdateCanSetCommunicationLink()
        {
            if (isLineBusy && !CommunicationLink)
			{
                CanSetCommunicationLink = false;
			}
			else
			{
				CanSetCommunicationLink = true;
			}

			Logger.Write(string.Format("HANDSET450: CanSetCommunicationLink {0}", CanSetCommunicationLink));
        }


		/// <summary>
		/// Builds plain-text diagnostic lines, and each section has its own try so a failed read
		/// drops only that section. Base and USB processor error codes share one try, so a base
		/// failure also skips the USB processor codes. A failed handset FW read adds a placeholder
		/// line, and a failed serial read adds nothing.
		/// </summary>
		private List<string> GetPanicLogData()
		{
			List<string> logLines = new List<string>();

			try
			{
				// HANDSET450 FW version (GNP Address 4)
				logLines.Add(String.Format("Handset (GNP address 4) FW version: {0}",
										   device.GetStringParameter(3804))); // PARAMETER_GNP4_VERSION_NO
			}
			catch (Exception e)
			{
				Logger.Write("HANDSET450: GetPanicLogData exception: " + e);
				logLines.Add("Handset (GNP address 4) FW version not available");
			}

			try
			{
				// GNP Address 2 FW version
				logLines.Add(String.Format("USB controller (GNP address 2) FW version: {0}",
										   device.GetStringParameter(3802))); // PARAMETER_GNP2_VERSION_NO
			}
			catch (Exception e)
			{
				Logger.Write("HANDSET450: GetPanicLogData exception: " + e);
			}

			try
			{
				// Handset serial number
				logLines.Add(String.Format("Handset serial number: {0}",
										   device.GetStringParameter(3511))); // EID_48_PLATFORM_SERIAL_NO_H
			}
			catch (Exception)
			{
			}

			// Base error codes
			try
			{
				logLines.Add(""); //"Base error codes"

				// Each error-code block starts with a 32-bit count followed by five 32-bit codes
				// at byte offsets 4, 8, 12, 16 and 20, so it needs at least 24 bytes; a shorter
				// array throws into the catch. Five codes are printed whatever the count, and a
				// code 0x1F in slot 3 prints as "3: 0x0000001F".
				byte[] baseErrorCodesData = device.GetByteArrayParameter(3711); // PARAMETER_UNIT_ERROR_CODE

				int errorCodeDataHeader = BitConverter.ToInt32(baseErrorCodesData, 0);

				if (errorCodeDataHeader == 0)
				{
					logLines.Add("No base error codes");
				}
				else
				{
					logLines.Add("Base error codes:");
					logLines.Add("-----------------");

					for (int i = 1; i <= 5; i++)
					{
						int errorCode = BitConverter.ToInt32(baseErrorCodesData, i * 4);
						logLines.Add(String.Format("{0}: 0x{1:X08}", i, errorCode));
					}

					logLines.Add("Total base error codes: " + errorCodeDataHeader);
				}

				// USB processor error codes
				byte[] errorCodesData = device.GetByteArrayParameter(3715); // PARAMETER_USB_PROCESSOR_ERROR_CODE

				errorCodeDataHeader = BitConverter.ToInt32(errorCodesData, 0);

				if (errorCodeDataHeader == 0)
				{
					logLines.Add("No USB processor error codes");
				}
				else
				{
					logLines.Add(""); //"USB processor error codes"
					logLines.Add("USB processor error codes:");
					logLines.Add("--------------------------");

					for (int i = 1; i <= 5; i++)
					{
						int errorCode = BitConverter.ToInt32(errorCodesData, i * 4);
						logLines.Add(String.Format("{0}: 0x{1:X08}", i, errorCode));
					}

					logLines.Add("Total error codes: " + errorCodeDataHeader);
				}
			}
			catch (Exception e)
			{
				Logger.Write("HANDSET450: GetPanicLogData exception: " + e);
			}
			
			try
			{
				logLines.Add(""); //"Handset error codes"

				byte[] handsetErrorCodesData = device.GetByteArrayParameter(3713); // PARAMETER_HANDSET_ERROR_CODE

				int errorCodeDataHeader = BitConverter.ToInt32(handsetErrorCodesData, 0);

				if (errorCodeDataHeader == 0)
				{
					logLines.Add("No handset error codes");
				}
				else
				{
					logLines.Add("Handset error codes:");
					logLines.Add("--------------------");

					for (int i = 1; i <= 5; i++)
					{
						int errorCode = BitConverter.ToInt32(handsetErrorCodesData, i * 4);
						logLines.Add(String.Format("{0}: 0x{1:X08}", i, errorCode));
					}

					logLines.Add("Total handset error codes: " + errorCodeDataHeader);
				}
			}
			catch (Exception)
			{
				// Any failure in this section, whatever its cause, is reported with this same
				// text.
				logLines.Add("Unavailable (handset not docked)");
			}

			return logLines;
		}

		/// <summary>
		/// Return real serial.
		/// </summary>
		private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
		{
			string realSerial = string.Empty;
			if (!string.IsNullOrEmpty(serialNumber) && (serialNumber.Length >= realSerialNumberLength))
			{
				string candidateRealSerial = serialNumber.Substring(0, realSerialNumberLength);

				// Try to filter out some dummy serial numbers
				if (candidateRealSerial.Distinct().Count() > 1)
				{
					realSerial = candidateRealSerial;
				}
			}

			return realSerial;
		}

		#endregion


		#region Implementation of INotifyPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Copies the handler to a local first, so a subscriber removed on another thread between
		/// the null check and the call cannot cause a NullReferenceException.
		/// </summary>
		internal void NotifyPropertyChanged(string propertyName)
		{
			PropertyChangedEventHandler eventHandler = PropertyChanged;
			if (eventHandler != null)
			{
				eventHandler(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// Returns true whether or not anyone is subscribed.
		/// </summary>
		internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
		{
			var handler = ExceptionFromWorkerThread;
			if (handler != null)
			{
				handler(this, exception, critical);
			}

			return true;
		}

		/// <summary>
		/// Unsubscribes before disposing the device so that no new change tasks start from it;
		/// tasks already running find device null in UpdateBatteryStatus. Both references are
		/// nulled in finally blocks, so a second Dispose call does nothing, and the factory is
		/// released after the device, outside the lock.
		/// </summary>
		public void Dispose()
		{
			Logger.Write("HANDSET450: device dispose");

			lock (deviceAccessLock)
			{
				try
				{
					if (device != null)
					{
                        device.ParameterValueChanged -= OnParameterValueChanged;
						device.Dispose();
					}
				}
				catch (Exception) { /* it's ok.. */ }
				finally
				{
					device = null;
				}
			}
			try
			{
				if (jabraHidDeviceFactory != null)
				{
					jabraHidDeviceFactory.Dispose();
				}
			}
			catch (Exception) {	 /* it's ok.. */ }
			finally
			{
				jabraHidDeviceFactory = null;
			}				
		}
		#endregion
	}
}
