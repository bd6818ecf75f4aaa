/*
 * Wraps one device of this family for the host, reporting its identity, images, firmware-update
 * data, diagnostics and settings. The constructor that runs decides the mode. An offline
 * identifier gives an instance built from stored identifier values with offline settings. A plain
 * USB identifier gives one flagged as being in firmware update mode. A HID identifier opens the
 * real device through a HID device factory configured from an embedded parameter XML. Only the HID
 * path sets device, which settings, diagnostics, the password reset and the parameter-change
 * handler read. Settings members forward to the settings object, and the mutating ones raise
 * PropertyChanged for "Settings".
 */
namespace BIZ2400_II
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Xml;
    using System.Xml.Linq;
    using DeviceApi;
    using DeviceFamilyFactoryPartInterface;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using DiagnosticsDataFeatureInterface;
    using FirmwareUpdateFeatureInterface;
    using FenlarioHidDevice;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// Besides the plugin contract, this class also implements INotifyPropertyChanged and the
    /// firmware-update and diagnostics feature interfaces, so one object serves all four.
    /// </summary>
    internal class PluginDevice : IDevicePlugin, INotifyPropertyChanged, IFirmwareUpdateFeature, IDiagnosticsDataFeature
    {
        #region private constants
        private const string BIZ2400_II_MONO_THUMBNAIL = "pack://application:,,,/BIZ2400_II_Part;component/Resources/BIZ2400_II_Mono_80x80.png";
        private const string BIZ2400_II_MONO_IMAGE = "pack://application:,,,/BIZ2400_II_Part;component/Resources/BIZ2400_II_Mono_380x380.png";
        private const string BIZ2400_II_DUO_THUMBNAIL = "pack://application:,,,/BIZ2400_II_Part;component/Resources/BIZ2400_II_Duo_80x80.png";
        private const string BIZ2400_II_DUO_IMAGE = "pack://application:,,,/BIZ2400_II_Part;component/Resources/BIZ2400_II_Duo_380x380.png";

        private const string BIZ2400_II_PRODUCT_NAME = "Contoso BIZ 2400 II";

        /// <summary>
        /// Number of leading serial-number characters that GetRealSerialNumber keeps.
        /// </summary>
        private const int SERIAL_NUMBER_LENGTH = 12;
        #endregion

        #region private fields
        /// <summary>
        /// Created only by the HID constructor; Dispose releases it after the device and then sets
        /// it to null.
        /// </summary>
        private FenlarioHidDeviceFactory jabraHidDeviceFactory;
        /// <summary>
        /// Readonly and assigned in every constructor: SettingsOffline for offline and USB
        /// instances, and Settings bound to the open device for HID instances.
        /// </summary>
        private readonly SettingsBase settings;
        #endregion

        #region internal fields
        /// <summary>
        /// Stays null for offline and USB instances and after Dispose; only the HID constructor
        /// sets it.
        /// </summary>
        internal IDevice device;
        /// <summary>
        /// Dispose holds this lock while it detaches, disposes and clears device; it is internal
        /// like device, so types given this instance, such as Settings, can reach it.
        /// </summary>
        internal object deviceAccessLock = new object();
        #endregion

        #region events
        /// <summary>
        /// Raised by ReportExceptionFromWorkerThread with the exception and a critical flag, so
        /// failures inside background tasks reach subscribers instead of ending with the task.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        #endregion

        #region public properties
        public DeviceIdentifier Id
        {
            get;
            private set;
        }

        public string ProductName
        {
            get;
            private set;
        }

        public bool HasAudioName
        {
            get;
            private set;
        }

        public string AudioName
        {
            get;
            private set;
        }

        public Uri ThumbnailImageUri
        {
            get
            {
                // Product ids fall into two image groups, the same grouping
                // InitializeCheckForUpdateUrl uses; an id in neither group throws instead of
                // returning null.
                switch (GetProductId())
                {
                    case 2410:
                    case 9296:
                    case 9297:
                        return new Uri(BIZ2400_II_MONO_THUMBNAIL);
                    case 2412:
                    case 9298:
                    case 9299:
                        return new Uri(BIZ2400_II_DUO_THUMBNAIL);
                    default:
                        throw new Exception("Missing image");
                }
            }
        }

        public Uri FullSizeImageUri
        {
            get
            {
                // Same grouping as the thumbnail, but with the larger image of each pair.
                switch (GetProductId())
                {
                    case 2410:
                    case 9296:
                    case 9297:
                        return new Uri(BIZ2400_II_MONO_IMAGE);
                    case 2412:
                    case 9298:
                    case 9299:
                        return new Uri(BIZ2400_II_DUO_IMAGE);
                    default:
                        throw new Exception("Missing image");
                }
            }
        }

        public bool SupportsFirmwareVersion
        {
            get;
            private set;
        }

        public Version FirmwareVersion
        {
            get;
            private set;
        }

        public bool SupportsSerialNumber
        {
            get;
            private set;
        }

        public string SerialNumber
        {
            get;
            private set;
        }

        /// <summary>
        /// These capability flags are fixed: every instance reports USB support and a USB
        /// connection and no Bluetooth, whichever constructor ran.
        /// </summary>
        public bool SupportsSoftphoneIntegration
        {
            get
            {
                return true;
            }
        }

        public bool SupportsUsbConnection
        {
            get
            {
                return true;
            }
        }

        public bool IsUsbConnected
        {
            get
            {
                return true;
            }
        }

        public bool SupportsBluetoothConnection
        {
            get
            {
                return false;
            }
        }

        public bool IsBluetoothConnected
        {
            get
            {
                return false;
            }
        }

        public IDevicePluginSettings Settings
        {
            get
            {
                return settings;
            }
        }

        public bool IsBusy
        {
            get;
            private set;
        }

        /// <summary>
        /// The members below forward to settings; those that may change it then raise
        /// PropertyChanged for "Settings", so listeners re-read the whole settings object.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            settings.UpdateSettingsFromDevice();
            NotifyPropertyChanged("Settings");
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        public void ApplySettings()
        {
            settings.ApplySettings();
            NotifyPropertyChanged("Settings");
        }

        public bool HasUnsavedChanges()
        {
            // A read-only query, so it raises no notification.
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public List<int> ProtectedParameterIds
        {
            set
            {
                // Write-only; the list is handed straight to settings.
                settings.ProtectedParameterIds = value;
            }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return settings.SupportsResetSettingsToDefaultValues;
            }
        }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
            NotifyPropertyChanged("Settings");
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                settings.AvailableSoftphones = value;
            }
        }

        public Guid SoftphoneInFocus
        {
            get;
            internal set;
        }

        public List<string> DiagnosticsData
        {
            // Built anew on each read by querying the device, so each access triggers device
            // reads.
            get { return GetPanicLogData(); }
        }

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get;
            private set;
        }

        public Uri FirmwareUpdateCheckUrl
        {
            get;
            private set;
        }

        public bool CanStartFirmwareUpdate
        {
            get;
            private set;
        }

        public bool IsInFirmwareUpdateMode
        {
            get;
            private set;
        }
        #endregion

        #region public methods
        public void ResetDevicePassword()
        {
            // Writes a 16-byte buffer to parameter 5016 on the open device; this does nothing for
            // offline and USB instances, where device is null.
            if (device != null)
                device.SetParameter(5016, new byte[16], -1);
        }
        #endregion

        #region offline
        // Offline Constructor
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            // Builds the instance from the identifier alone: serial number and firmware version
            // are copied from it and reported as supported, nothing is read from hardware, and
            // device stays null.
            this.Id = id;

            Logger.Write("BIZ2400_II: Creating offline device");

            // IDevicePlugin part...
            ProductName = BIZ2400_II_PRODUCT_NAME;

            this.SerialNumber = id.SerialNumber;
            this.SupportsSerialNumber = true;

            this.FirmwareVersion = id.FirmwareVersion;
            this.SupportsFirmwareVersion = true;

            this.AudioName = string.Empty;

            // IFirmwareUpdateFeature part...
            SoftphoneInFocus = Guid.Empty;
            // A missing product id becomes 0, which matches no case, so the update-check URL stays
            // unset.
            InitializeCheckForUpdateUrl(id.ProductId.GetValueOrDefault(0));

            settings = new SettingsOffline();
        }
        #endregion

        // USB Constructor
        #region usb
        public PluginDevice(UsbDeviceIdentifier id)
        {
            // A plain USB identifier is taken to mean the device is in firmware update mode, so no
            // serial number, firmware version or update-check URL is set, and device stays null.
            Id = id;

            Logger.Write("BIZ2400_II: Creating device instance in DFU mode");

            ProductName = BIZ2400_II_PRODUCT_NAME;
            IsInFirmwareUpdateMode = true;
            this.CanStartFirmwareUpdate = true;

            AudioName = string.Empty;

            SoftphoneInFocus = Guid.Empty;

            settings = new SettingsOffline();
        }
        #endregion

        #region hid
        public PluginDevice(UsbHidDeviceIdentifier id)
        {
            Id = id;

            SoftphoneInFocus = Guid.Empty;
            // Sets the update-check URL from the HID product id before the device is opened.
            InitializeCheckForUpdateUrl(id.ProductId);

            CanStartFirmwareUpdate = true;

            // Loads the embedded parameter description and gives it to the HID factory, together
            // with a per-user settings file path under the roaming application data folder.
            XDocument parameters = DeviceParametersDoc();
            string settingsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Contoso\Direct\BIZ2400_II_DeviceSettings.xml");
            Logger.Write("BIZ2400_II: Creating HID device factory");
            jabraHidDeviceFactory = new FenlarioHidDeviceFactory();
            jabraHidDeviceFactory.Initialize(parameters, settingsFilePath, false);

            // Opens the device at the identifier's device path; a null result aborts construction.
            device = jabraHidDeviceFactory.CreateInstance(id.DevicePath);
            if (device == null)
            {
                // No object is left for Dispose to be called on, so the factory is released here.
                jabraHidDeviceFactory.Dispose();
                throw new Exception("CreateInstance could not create an instance");
            }

            ProductName = BIZ2400_II_PRODUCT_NAME;

            FirmwareVersion = device.FirmwareVersion;
            SupportsFirmwareVersion = true;

            // Example: a device serial "ABC123456789XYZ" yields "ABC123456789". A serial shorter
            // than 12 characters, or whose first 12 characters are all the same, yields empty, and
            // SupportsSerialNumber then stays false.
            string realSerialNumber = GetRealSerialNumber(device.SerialNumber, SERIAL_NUMBER_LENGTH);
            if (!string.IsNullOrEmpty(realSerialNumber))
            {
                SerialNumber = realSerialNumber;
                SupportsSerialNumber = true;
            }

            try
            {
                // Parameter 4 is read as a string to get the audio device name. If that read
                // fails, the product name is used instead, and HasAudioName is true either way.
                AudioName = device.GetStringParameter(4, -1);
                HasAudioName = true;
            }
            catch (Exception ex)
            {
                Logger.Write("BIZ2400_II: Exception reading audio device name: " + ex.Message);
                AudioName = ProductName;
                HasAudioName = true;
            }

            // Built after all identity fields are set; it receives both the device and this
            // instance.
            settings = new Settings(device, this);

            // Subscribed only after settings is assigned; Dispose detaches this handler before it
            // disposes the device.
            device.ParameterValueChanged += OnParameterValueChanged;
        }
        #endregion

        #region internal methods
        /// <summary>
        /// OnParameterValueChanged calls this from a task, so listeners may be notified on a thread
        /// other than the one that created this instance.
        /// </summary>
        internal void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises ExceptionFromWorkerThread only when it has subscribers, and returns true whether
        /// or not any handler ran.
        /// </summary>
        internal bool ReportExceptionFromWorkerThread(Exception exception, bool critical)
        {
            if (ExceptionFromWorkerThread != null)
                ExceptionFromWorkerThread(this, exception, critical);
            return true;
        }
        #endregion

        #region public event PropertyChangedEventHandler
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Dispose part of IDevicePlugin
        public void Dispose()
        {
            Logger.Write("BIZ2400_II: device dispose");

            // Under the lock, the handler is detached first so no further change events arrive,
            // then the device is disposed. Any exception is dropped, and device is cleared in
            // finally, so a second Dispose finds null and skips this block.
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
                catch (Exception)
                {
                    // swallowing all exceptions
                }
                finally
                {
                    device = null;
                }
            }

            // The factory is released after the device and outside the lock, with the same
            // drop-and-clear pattern, so a failure in either release does not escape Dispose.
            try
            {
                if (jabraHidDeviceFactory != null)
                    jabraHidDeviceFactory.Dispose();
            }
            catch (Exception)
            {
                // swallowing all exceptions
            }
            finally
            {
                jabraHidDeviceFactory = null;
            }
        }
        #endregion

        #region private methods
        private void OnParameterValueChanged(IParameter sender, int parameterId, string parameterName, object value)
        {
            // The work runs on a task, so the thread raising the device event is not held by it.
            Task.Factory.StartNew(() =>
            {
                // Only parameter 5099 is acted on. Its value is cast to a byte array and passed to
                // Settings.UpdateMobileName. The cast to Settings holds because only the HID
                // constructor attaches this handler, and it assigns a Settings object.
                try
                {
                    // if settings are not availble yet, then no need to do anything :)
                    if (settings != null && parameterId == 5099)
                    {
                        ((Settings)settings).UpdateMobileName((byte[])value);
                        NotifyPropertyChanged("Settings");
                    }
                }
                catch (Exception ex)
                {
                    // The task has no caller to throw to, so errors are logged and reported as
                    // non-critical.
                    Logger.Write("BIZ2400_II: OnParameterValueChanged exception: " + ex.Message);
                    ReportExceptionFromWorkerThread(ex, false);
                }
            });
        }

        /// <summary>
        /// Checks run in this order: offline, HID, USB. An offline identifier without a product id
        /// throws from Value, and any other identifier type throws too, so both image properties
        /// throw in those cases.
        /// </summary>
        private int GetProductId()
        {
            // Try to cast `Id` to appropriate types and return ProductId value
            OfflineDeviceIdentifier offlineDeviceIdentifier = Id as OfflineDeviceIdentifier;
            if (offlineDeviceIdentifier != null)
            {
                return offlineDeviceIdentifier.ProductId.Value;
            }
            UsbHidDeviceIdentifier usbHidDeviceIdentifier = Id as UsbHidDeviceIdentifier;
            if (usbHidDeviceIdentifier != null)
            {
                return usbHidDeviceIdentifier.ProductId;
            }
            UsbDeviceIdentifier usbDeviceIdentifier = Id as UsbDeviceIdentifier;
            if (usbDeviceIdentifier != null)
            {
                return usbDeviceIdentifier.ProductId;
            }
            throw new Exception("Incorrect Id type");
        }

        private static XDocument DeviceParametersDoc()
        {
            // An embedded resource name is the default namespace followed by folder and file name,
            // so renaming or moving the XML breaks this lookup.
            string resourceName = "BIZ2400_II.Resources.DeviceParameters.xml";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("Cannot find DeviceParameters.xml in assembly");

                // XDocument.Load reads everything into memory before the reader and stream are
                // disposed, so the returned document does not depend on them.
                using (var reader = XmlReader.Create(stream))
                {
                    return XDocument.Load(reader);
                }
            }
        }

        private List<string> GetPanicLogData()
        {
            // The output starts and ends with an empty line; the closing one is added even when
            // the device read fails.
            List<string> panicLogData = new List<string>();

            try
            {
                panicLogData.Add("");

                // Parameter 3711 is read as a 32-bit count at offset 0 followed by 32-bit codes
                // from offset 4, in the machine's byte order. With no open device, or a buffer too
                // short for an offset, the exception is logged, and lines already added are kept.
                byte[] headSetErrorCodes = device.GetByteArrayParameter(3711, -1);

                int numberOfHeadsetErrorCodes = BitConverter.ToInt32(headSetErrorCodes, 0);

                if (numberOfHeadsetErrorCodes == 0)
                {
                    panicLogData.Add("No headset error codes");
                }
                else
                {
                    panicLogData.Add("Headset error codes:");
                    panicLogData.Add("--------------------");

                    for (int i = 1; i <= 5; i++)
                    {
                        // Example: code i is read at offset i * 4, so codes 1 to 5 come from
                        // offsets 4 to 20. A value of 42 at index 1 prints as "1: 0x0000002A",
                        // zero-padded to eight hex digits.
                        int headsetErrorCode = BitConverter.ToInt32(headSetErrorCodes, i * 4);
                        panicLogData.Add(String.Format("{0}: 0x{1:X08}", i, headsetErrorCode));
                    }

                    panicLogData.Add("Total headset error codes: " + numberOfHeadsetErrorCodes);
                }
            }
            catch (Exception e)
            {
                Logger.Write("BIZ2400_II:: GetPanicLogData exception: " + e);
            }
            panicLogData.Add("");
            return panicLogData;
        }

        private void InitializeCheckForUpdateUrl(int productId)
        {
            switch (productId)
            {
                case 2410:
                case 9296:
                case 9297:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_BIZ2400_II_mono.xml");
                    break;
                case 2412:
                case 9298:
                case 9299:
                    SupportsFirmwareUpdateCheckUrl = true;
                    FirmwareUpdateCheckUrl = new Uri("https://firmware.example/firmwareinfo_BIZ2400_II_duo.xml");
                    break;
                // Unknown product ids leave SupportsFirmwareUpdateCheckUrl false and
                // FirmwareUpdateCheckUrl null.
                default:
                    break;
            }
        }

        /// <summary>
        /// Keeps the first realSerialNumberLength characters unless they are all one repeated
        /// character, such as twelve '0' characters; that case, null input and input that is too
        /// short all return empty.
        /// </summary>
        private static string GetRealSerialNumber(string serialNumber, int realSerialNumberLength)
        {
            string realSerialNumber = string.Empty;

            if (!string.IsNullOrEmpty(serialNumber) && serialNumber.Length >= realSerialNumberLength)
            {
                string serialNumberHead = serialNumber.Substring(0, realSerialNumberLength);
                if (serialNumberHead.Distinct().Count() != 1)
                {
                    realSerialNumber = serialNumberHead;
                }
            }

            return realSerialNumber;
        }
        #endregion
    }
}
