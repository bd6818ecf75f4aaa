/*
 * Flattens a device plugin adapter, its settings tree, its battery feature and the softphone
 * integration states into one DeviceDataModel. Build first copies scalar properties, then rebuilds
 * the pairing list, settings groups, battery status and softphone collection as new domain objects
 * in new lists. Each setting value is tested against seven value types and turned into the
 * matching domain setting class. The configuration's preferred softphone id can lock the preferred
 * softphone list setting. Three caller flags gate the reset-password, firmware-update and
 * update-notification values.
 */
namespace Shell.Domain.Model.DomainService
{
    #region NameSpaces

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using BatteryStatusFeatureInterface;
    using BluetoothDongleFeatureInterface;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    using Shell.Domain.Model.Configuration;
    using Shell.Domain.Model.DevicePluginMergeService;
    using Shell.Domain.Model.FeatureService;
    using Shell.Domain.Model.SoftphoneIntegrationService;
    using Shell.Domain.Types;
    using Shell.Domain.Types.DeviceSettings;

    #endregion

    public static class DeviceDataModelBuilder
    {
        #region Public Methods and Operators

        /// <summary>
        /// Requires devicePlugin and softphoneIntegrationStatusList to be non-null. Configuration
        /// is not checked here but is read for every list setting, so it must be non-null whenever
        /// the plugin exposes a list setting. devicePlugin.Settings is also dereferenced without a
        /// check.
        /// </summary>
        public static DeviceDataModel Build(
            IDevicePluginAdapter devicePlugin, 
            IConfiguration configuration, 
            IEnumerable<SoftphoneIntegrationDataModel> softphoneIntegrationStatusList, 
            IDevicePlugin enablerPlugin, 
            bool xpressDeployed, 
            bool enableResetDevicePassword, 
            bool updateNotificationsEnabled)
        {
            if (devicePlugin == null)
            {
                throw new ArgumentNullException("devicePlugin");
            }

            // A null softphone list is rejected rather than treated as empty. An empty sequence is
            // accepted and yields an empty SoftphoneStatusCollection.
            if (softphoneIntegrationStatusList == null)
            {
                throw new ArgumentNullException("softphoneIntegrationStatusList");
            }

            // Id comes from the adapter's GetHashCode, so it is only as stable as that hash.
            // IsOffline is true only when neither link is up; for example, USB false with
            // Bluetooth true gives false. SupportsResetPassword comes from the caller's flag, not
            // the plugin. SupportsFirmwareUpdate is false whenever xpressDeployed is true;
            // otherwise it is true if wired or over-the-air update is supported.
            // IsFirmwareUpdateAvailable is false when update notifications are disabled, whatever
            // the plugin reports. BatteryStatus starts null and is set further down.
            var dataModel = new DeviceDataModel
                                {
                                    Id = devicePlugin.GetHashCode(), 
                                    Name = devicePlugin.ProductName, 
                                    FirmwareVersion = devicePlugin.FirmwareVersion?.ToString() ?? string.Empty, 
                                    SerialNumber = devicePlugin.SerialNumber, 
                                    FullSizeImageUri = devicePlugin.FullSizeImageUri, 
                                    ThumbnailImageUri = devicePlugin.ThumbnailImageUri, 
                                    IsOffline = !devicePlugin.IsUsbConnected && !devicePlugin.IsBluetoothConnected, 
                                    IsBusy = devicePlugin.IsBusy, 
                                    SupportsUsbConnection = devicePlugin.SupportsUsbConnection, 
                                    IsUsbConnected = devicePlugin.IsUsbConnected, 
                                    SupportsBluetoothConnection = devicePlugin.SupportsBluetoothConnection, 
                                    IsBluetoothConnected = devicePlugin.IsBluetoothConnected, 
                                    SupportsCallManager = devicePlugin.SupportsCallManager, 
                                    SupportsResetPassword = enableResetDevicePassword, 
                                    SupportsFirmwareUpdate =
                                        !xpressDeployed
                                        && (devicePlugin.SupportsFirmwareUpdate
                                            || devicePlugin.SupportsFirmwareUpdateOta), 
                                    IsFirmwareUpdateAvailable =
                                        updateNotificationsEnabled && devicePlugin.IsUpdateAvailable, 
                                    SupportsDockedHeadset = devicePlugin.SupportsDockedHeadset, 
                                    IsHeadsetDocked = devicePlugin.IsHeadsetDocked, 
                                    SupportsBatteryStatus = devicePlugin.SupportsBatteryStatus, 
                                    BatteryStatus = null, 
                                    SupportsAudioLink = devicePlugin.SupportsAudioLink, 
                                    AudioLink = devicePlugin.AudioLink, 
                                    CanSetAudioLink = devicePlugin.CanSetAudioLink, 
                                    ShowAudioLink = devicePlugin.ShowAudioLinkControl, 
                                    SupportsCommunicationLink = devicePlugin.SupportsCommunicationLink, 
                                    CommunicationLink = devicePlugin.CommunicationLink, 
                                    CanSetCommunicationLink = devicePlugin.CanSetCommunicationLink, 
                                    ShowCommunicationLink = devicePlugin.ShowCommunicationLinkControl, 
                                    SupportsConnectedHeadset = devicePlugin.SupportsConnectedHeadset, 
                                    IsHeadsetConnected = devicePlugin.IsHeadsetConnected, 
                                    SupportsAutoPairing = devicePlugin.SupportsAutoPairing, 
                                    CanSetAutoPairing = devicePlugin.CanSetAutoPairing, 
                                    AutoPairing = devicePlugin.AutoPairing, 
                                    SupportsChildDevices = devicePlugin.SupportsChildDevices, 
                                    IsChildConnected = devicePlugin.IsChildConnected, 
                                    IsEnabler = devicePlugin.IsEnabler, 
                                    IsBleEnabler = devicePlugin.IsBleEnabler, 
                                    SupportsEnterPairingMode = devicePlugin.SupportsEnterPairingMode, 
                                    CanEnterPairingMode = devicePlugin.CanEnterPairingMode, 
                                    SupportsClearPairingList = devicePlugin.SupportsClearPairingList, 
                                    CanClearPairingList = devicePlugin.CanClearPairingList, 
                                    SupportsBluetoothConnect = devicePlugin.SupportsBluetoothConnect, 
                                    CanBluetoothConnect = devicePlugin.CanBluetoothConnect, 
                                    SupportsBluetoothDisconnect = devicePlugin.SupportsBluetoothDisconnect, 
                                    CanBluetoothDisconnect = devicePlugin.CanBluetoothDisconnect, 
                                    SupportsSoftphoneIntegration = devicePlugin.SupportsSoftphoneIntegration, 
                                    SupportsConnectToBleEnabler = devicePlugin.SupportsConnectToBleEnabler, 
                                    IsBleEnablerConnectable = devicePlugin.IsBleEnablerConnectable, 
                                    HasCustomName = devicePlugin.HasCustomName, 
                                    CustomName = devicePlugin.CustomName, 
                                    HasAudioName = devicePlugin.HasAudioName, 
                                    AudioName = devicePlugin.AudioName, 
                                    SupportsResetSettingsToDefaultValues = devicePlugin.SupportsResetSettingsToDefaultValues, 
                                    FirstTimeConnected = devicePlugin.DateCreated, 
                                    LastTimeConnected = devicePlugin.LastDateConnected
                                };

            // Pairing list
            dataModel.PairingList = new List<Shell.Domain.Types.PairedDevice>();
            // A null source list leaves PairingList empty. Otherwise each entry is copied into a
            // new PairedDevice carrying only product name, serial number and last connection time.
            if (devicePlugin.PairingList != null)
            {
                // The explicit loop type casts every element, so the plugin's pairing list must
                // hold Shell.Domain.Types.PairedDevice instances or the loop throws
                // InvalidCastException.
                foreach (Shell.Domain.Types.PairedDevice pairedDevice in devicePlugin.PairingList)
                {
                    dataModel.PairingList.Add(
                        new Shell.Domain.Types.PairedDevice
                            {
                                ProductName = pairedDevice.ProductName, 
                                SerialNumber = pairedDevice.SerialNumber, 
                                LastTimeConnected = pairedDevice.LastTimeConnected
                            });
                }
            }

            // Settings group
            dataModel.SupportsSettingsForCurrentFirmwareVersion =
                devicePlugin.Settings.SupportsSettingsForCurrentFirmwareVersion;
            // HasSettings and the firmware-version flag come from the same Settings object.
            // HasUnsavedChanges is a call evaluated once here, so the model reflects the state at
            // build time.
            dataModel.HasSettings = devicePlugin.Settings.HasSettings;
            dataModel.HasUnsavedChanges = devicePlugin.HasUnsavedChanges();

            dataModel.SettingsGroup = new List<Shell.Domain.Types.DeviceSettings.SettingsGroup>();
            // A null SettingsGroups yields an empty SettingsGroup list. Each group found is copied
            // with its id, name, help text and expansion default, and then its settings are
            // converted one by one.
            if (devicePlugin.Settings.SettingsGroups != null)
            {
                foreach (var group in devicePlugin.Settings.SettingsGroups)
                {
                    var outSettingGroup = new Shell.Domain.Types.DeviceSettings.SettingsGroup
                                              {
                                                  Id = group.Id, 
                                                  Name = group.Name, 
                                                  HelpText = group.HelpText, 
                                                  DefaultExpanded = group.DefaultExpanded
                                              };

                    // group.Settings is iterated without a null check, so each group must expose a
                    // non-null collection. Every branch below copies the shared Id, Name,
                    // HelpText, Enabled, CanInvoke and IsProtected along with its type-specific
                    // fields.
                    foreach (var setting in group.Settings)
                    {
                        // The type tests are independent ifs rather than else-ifs. A value that is
                        // an instance of more than one tested type is therefore added once per
                        // match, and a value matching none of the seven is left out of the group.
                        var filePicker = 
                            setting.Value as DeviceSettingTypes.FilePickerSettingValue.FilePickerSettingValue;
                        if (filePicker != null)
                        {
                            // File picker settings keep the dialog configuration next to the
                            // current and default file names: filter, filter index, default
                            // extension, initial directory, title, button text and whether the
                            // file must exist.
                            var outFilePicker = new FilePickerSetting
                                                 {
                                                     Id = setting.Id, 
                                                     Name = setting.Name, 
                                                     HelpText = setting.HelpText, 
                                                     Enabled = setting.Enabled, 
                                                     CanInvoke = setting.CanInvoke, 
                                                     IsProtected = setting.IsProtected, 
                                                     FileName = filePicker.FileName, 
                                    DefaultFileName = filePicker.DefaultFileName, 
                                    DefaultExt = filePicker.DefaultExt, 
                                    Filter = filePicker.Filter, 
                                    FilterIndex = filePicker.FilterIndex, 
                                    CheckFileExists = filePicker.CheckFileExists, 
                                    InitialDirectory = filePicker.InitialDirectory, 
                                    DialogTitle = filePicker.DialogTitle, 
                                    ButtonText = filePicker.ButtonText
                                };

                            // Settings keep the order they have in the plugin's group, because
                            // each is appended as soon as it is converted.
                            outSettingGroup.Settings.Add(outFilePicker);
                        }

                        // Static text and button settings carry only their display text besides
                        // the shared fields.
                        var staticTextSetting = setting.Value as StaticTextSettingValue;
                        if (staticTextSetting != null)
                        {
                            var outStaticText = new StaticTextSetting
                                                       {
                                                           Id = setting.Id, 
                                                           Name = setting.Name, 
                                                           Text = staticTextSetting.Text, 
                                                           HelpText = setting.HelpText, 
                                                           Enabled = setting.Enabled, 
                                                           CanInvoke = setting.CanInvoke, 
                                                           IsProtected = setting.IsProtected
                                                       };

                            outSettingGroup.Settings.Add(outStaticText);
                        }

                        var buttonSetting = setting.Value as ButtonSettingValue;
                        if (buttonSetting != null)
                        {
                            var outButtonSetting = new ButtonSetting
                                                       {
                                                           Id = setting.Id, 
                                                           Name = setting.Name, 
                                                           ButtonText = buttonSetting.ButtonText, 
                                                           HelpText = setting.HelpText, 
                                                           Enabled = setting.Enabled, 
                                                           CanInvoke = setting.CanInvoke, 
                                                           IsProtected = setting.IsProtected
                                                       };

                            outSettingGroup.Settings.Add(outButtonSetting);
                        }

                        var boolSetting = setting.Value as BoolSettingValue;
                        // Bool settings copy only the current value.
                        if (boolSetting != null)
                        {
                            var outBoolSetting = new BoolSetting
                                                      {
                                                          Id = setting.Id, 
                                                          Name = setting.Name, 
                                                          Value = boolSetting.Value, 
                                                          HelpText = setting.HelpText, 
                                                          Enabled = setting.Enabled, 
                                                          CanInvoke = setting.CanInvoke, 
                                                          IsProtected = setting.IsProtected
                                                      };

                            outSettingGroup.Settings.Add(outBoolSetting);
                        }

                        // List settings are the only type whose Enabled and IsProtected this
                        // builder may change rather than copy straight from the plugin.
                        var listSetting = setting.Value as ListSettingValue;
                        if (listSetting != null)
                        {
                            // ToList copies the allowed values into a new list, so later changes
                            // to the model's Values do not alter the plugin's collection.
                            var outListSetting = new ListSetting
                                                      {
                                                          Id = setting.Id, 
                                                          Name = setting.Name, 
                                                          Values = listSetting.Values.ToList(), 
                                                          Value = listSetting.Value, 
                                                          HelpText = setting.HelpText, 
                                                          Enabled = setting.Enabled, 
                                                          CanInvoke = setting.CanInvoke, 
                                                          IsProtected = setting.IsProtected
                                                      };

                            // We don't want to allow the user to change the preferred softphone setting if a value has been set in the
                            // configuration file. This is to make sure we don't break enterprise deployment scenarios.
                            if (configuration.PreferredSoftphoneId != Guid.Empty
                                && outListSetting.Name.StartsWith("Preferred softphone"))
                            {
                                // The lock applies when the configured id is anything other than
                                // Guid.Empty and the name begins with the exact, case-sensitive
                                // prefix. For example, a setting named "Preferred softphone
                                // (Headset)" becomes disabled and protected whatever the plugin
                                // reported, while "preferred softphone" in lower case does not
                                // match.
                                outListSetting.Enabled = false;
                                outListSetting.IsProtected = true;
                            }

                            outSettingGroup.Settings.Add(outListSetting);
                        }

                        // Delete-list settings are copied the same way as list settings, but the
                        // preferred softphone lock never applies to them.
                        var deleteListSetting = setting.Value as DeviceSettingType.DeleteListSettingValue.DeleteListSettingValue;
                        if (deleteListSetting != null)
                        {
                            var outListSetting = new DeleteListSetting
                                                      {
                                                          Id = setting.Id, 
                                                          Name = setting.Name, 
                                                          Values = deleteListSetting.Values.ToList(), 
                                                          Value = deleteListSetting.Value, 
                                                          HelpText = setting.HelpText, 
                                                          Enabled = setting.Enabled, 
                                                          CanInvoke = setting.CanInvoke, 
                                                          IsProtected = setting.IsProtected
                                                      };

                            outSettingGroup.Settings.Add(outListSetting);
                        }

                        var textSetting = setting.Value as TextSettingValue;
                        if (textSetting != null)
                        {
                            // Text settings carry their length limits, regex pattern and pattern
                            // error message along with the value, so the model holds the same
                            // constraints the plugin declares.
                            var outTextSetting = new TextSetting
                                                  {
                                                      Id = setting.Id, 
                                                      Name = setting.Name, 
                                                      Value = textSetting.Value, 
                                                      MinLength = textSetting.MinLength, 
                                                      MaxLength = textSetting.MaxLength, 
                                                      RegexPattern = textSetting.RegexPattern, 
                                                      RegexPatternErrorMessage = textSetting.RegexPatternErrorMessage, 
                                                      HelpText = setting.HelpText, 
                                                      Enabled = setting.Enabled, 
                                                      CanInvoke = setting.CanInvoke, 
                                                      IsProtected = setting.IsProtected
                                                  };

                            outSettingGroup.Settings.Add(outTextSetting);
                        }
                    }

                    // Each group is appended after its settings are converted, so the list keeps
                    // the plugin's group order. A group whose settings all fail the type tests
                    // still appears, but empty.
                    dataModel.SettingsGroup.Add(outSettingGroup);
                }
            }

            // Battery status
            var batteryStatusFeature = devicePlugin.SupportsBatteryStatus ? devicePlugin.BatteryStatus : null;
            // The battery feature is read only when the plugin reports support. With no support or
            // a null feature, BatteryStatus stays null; otherwise the low flag, charging flag and
            // percentage are copied into a new object without any range check.
            if (batteryStatusFeature != null)
            {
                dataModel.BatteryStatus = new Shell.Domain.Types.BatteryStatus
                                              {
                                                  BatteryLow = batteryStatusFeature.BatteryLow, 
                                                  Charging = batteryStatusFeature.Charging, 
                                                  PercentageLevel = batteryStatusFeature.PercentageLevel
                                              };
            }

            // softphone status
            dataModel.SoftphoneStatusCollection = new List<SoftphoneStatus>();
            // Each softphone entry becomes one SoftphoneStatus, in input order.
            // IsPreferredSoftphone is true only for an entry whose Id equals its own
            // SoftphoneInFocus. For example, Id A with SoftphoneInFocus A gives true, while
            // SoftphoneInFocus B gives false.
            foreach (SoftphoneIntegrationDataModel dataModelSoftphone in softphoneIntegrationStatusList)
            {
                dataModel.SoftphoneStatusCollection.Add(
                    new SoftphoneStatus
                        {
                            SoftphoneName = dataModelSoftphone.SoftphoneName, 
                            IntegrationState = dataModelSoftphone.State, 
                            SupportsCallControlDevice = dataModelSoftphone.SupportsCallControlDevice, 
                            CallControlDevice = dataModelSoftphone.CallControlDevice, 
                            SupportsAudioInputDevice = dataModelSoftphone.SupportsAudioInputDevice, 
                            AudioInputDevice = dataModelSoftphone.AudioInputDevice, 
                            SupportsAudioOutputDevice = dataModelSoftphone.SupportsAudioOutputDevice, 
                            AudioOutputDevice = dataModelSoftphone.AudioOutputDevice, 
                            IsPreferredSoftphone = (dataModelSoftphone.Id == dataModelSoftphone.SoftphoneInFocus)
                        });
            }

            return dataModel;
        }

        #endregion
    }
}
