/*
 * Maps a domain DeviceDataModel onto device tile view models, both when a tile is first created
 * and on later refreshes. The create methods build the view model and then run the same update
 * path; the dashboard variant adds a tooltip after the shared update. Plain values are copied on
 * every call. Battery status, pairing list, softphone statuses and settings groups are built as
 * fresh objects, compared with the view model's current contents, and written back into the
 * existing objects and collections only when they differ. Last, the online and ready flags are
 * derived from the device and the reconciled softphone statuses.
 */
namespace Shell.Application.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;

    using Shell.Application.ViewModel.Menu.PairedDevice;
    using Shell.Application.ViewModel.Settings;
    using Shell.Application.ViewModel.SoftphoneStatus;
    using Shell.Application.ViewModel.StatusIcons;
    using Shell.Domain.Model.DomainService;
    using Shell.Domain.Types.DeviceSettings;
    using Shell.Foundation.Win32Service;
    using Shell.Technical_Services.Messaging;

    internal static class DeviceCentricTileViewModelBuilder
    {
        /// <summary>
        /// Format string for the softphone information text; {0} takes the softphone name.
        /// </summary>
        private const string THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE = "The device is not selected as audio device in {0}";

        /// <summary>
        /// The constructor takes only the Id; every other value comes from the update method, so
        /// creation and refresh share one mapping.
        /// </summary>
        public static DeviceCentricTileViewModel CreateDeviceCentricTileViewModel(DeviceDataModel device, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            var viewModel = new DeviceCentricTileViewModel(device.Id, win32Service, mediatorFacade);

            UpdateDeviceCentricTileViewModel(device, viewModel, mediatorFacade);

            return viewModel;
        }

        public static DeviceCentricDashboardTileViewModel CreateDeviceCentricDashboardTileViewModel(DeviceDataModel device, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            var viewModel = new DeviceCentricDashboardTileViewModel(device.Id, win32Service, mediatorFacade);

            UpdateDeviceCentricDashboardTileViewModel(device, viewModel, mediatorFacade);

            return viewModel;
        }

        /// <summary>
        /// Runs the shared update first, then picks the open-button tooltip according to
        /// IsFirmwareUpdateAvailable.
        /// </summary>
        public static void UpdateDeviceCentricDashboardTileViewModel(DeviceDataModel device, DeviceCentricDashboardTileViewModel viewModel, IMediatorFacade mediatorFacade)
        {
            UpdateDeviceCentricTileViewModel(device, viewModel, mediatorFacade);

            viewModel.OpenDirectButtonToolTipText = device.IsFirmwareUpdateAvailable
                                                        ? string.Format("Firmware update is available for {0}. Open Updates page in RalmeVex.", device.Name)
                                                        : string.Format("Open RalmeVex to customize settings for your {0}.", device.Name);
        }

        /// <summary>
        /// Overwrites the tile with the device's current state and can be called repeatedly on the
        /// same view model. The view model keeps its collection and BatteryStatus instances; only
        /// their contents change. device.SoftphoneStatusCollection and device.SettingsGroup are
        /// read without null checks.
        /// </summary>
        public static void UpdateDeviceCentricTileViewModel(DeviceDataModel device, DeviceCentricTileViewModel viewModel, IMediatorFacade mediatorFacade)
        {
            viewModel.ProductName = device.Name;
            viewModel.FirmwareVersion = device.FirmwareVersion;
            viewModel.SerialNumber = device.SerialNumber;

            // Title is the upper-cased product name, or null when the name is null or empty.
            viewModel.Title = !string.IsNullOrEmpty(device.Name) ? device.Name.ToUpper() : null;
            viewModel.CustomName = device.CustomName;

            // Reset first, so a custom name removed since the last update clears the flag.
            viewModel.HasCustomName = false;
            // Example: Name "Alpha" with custom name "Desk" gives "ALPHA (Desk)", while a custom
            // name equal to Name adds nothing. With a null Name, Title is null and the
            // concatenation yields just " (Desk)".
            if (device.HasCustomName && device.CustomName != null && device.Name != device.CustomName)
            {
                viewModel.Title += string.Format(" ({0})", device.CustomName);
                viewModel.HasCustomName = true;
            }
            viewModel.SupportsCallManager = device.SupportsCallManager;
            viewModel.SupportsResetPassword = device.SupportsResetPassword;
            viewModel.SupportsFirmwareUpdate = device.SupportsFirmwareUpdate;
            // The same firmware-update flag also decides where a click on a dashboard tile
            // navigates.
            viewModel.ShowUpdateIconOverlay = device.IsFirmwareUpdateAvailable;

            viewModel.ImageUri = device.FullSizeImageUri;
            viewModel.ThumbnailImageUri = device.ThumbnailImageUri;

            viewModel.IsBusy = device.IsBusy;

            viewModel.UsbStatus.SupportsUsbConnection = device.SupportsUsbConnection;
            viewModel.UsbStatus.IsUsbConnected = device.IsUsbConnected;
            
            // A dashboard tile listens for IsBluetoothConnected changes on this BluetoothStatus
            // object to end a pending connect.
            viewModel.BluetoothStatus.SupportsBluetoothConnection = device.SupportsBluetoothConnection;
            viewModel.BluetoothStatus.IsBluetoothConnected = device.IsBluetoothConnected;

            viewModel.SupportsBluetoothConnect = device.SupportsBluetoothConnect;
            viewModel.CanBluetoothConnect = device.CanBluetoothConnect;

            viewModel.SupportsBluetoothDisconnect = device.SupportsBluetoothDisconnect;
            viewModel.CanBluetoothDisconnect = device.CanBluetoothDisconnect;	
            
            viewModel.IsChildConnected = device.IsChildConnected;
            viewModel.SupportsResetSettingsToDefaultValues = device.SupportsResetSettingsToDefaultValues;

            viewModel.FirstTimeConnected = device.FirstTimeConnected;
            viewModel.LastTimeConnected = device.LastTimeConnected;

            viewModel.HasAudioName = device.HasAudioName;

            viewModel.SupportsDockedHeadset = device.SupportsDockedHeadset;
            viewModel.IsHeadsetDocked = device.IsHeadsetDocked;

            // Tooltips embed the product name as given, unlike Title, which is upper-cased.
            viewModel.ConnectToolTip = string.Format("Connect {0} to the Fenlario Bluetooth adapter.", device.Name);
            viewModel.DisconnectToolTip = string.Format("Disconnect {0} from the Fenlario Bluetooth adapter.", device.Name);

            // A missing BatteryStatus maps to not charging, not low and 0 percent;
            // SupportsBatteryStatus still comes from the device.
            var batteryStatusViewModelData = new BatteryStatusViewModel(
                device.SupportsBatteryStatus,
                device.BatteryStatus != null ? device.BatteryStatus.Charging : false,
                device.BatteryStatus != null ? device.BatteryStatus.BatteryLow : false,
                device.BatteryStatus != null ? device.BatteryStatus.PercentageLevel : 0);
            // The existing BatteryStatus object is updated field by field, not replaced, and only
            // when Equals reports a difference from the freshly built values.
            if (!viewModel.BatteryStatus.Equals(batteryStatusViewModelData))
            {
                viewModel.BatteryStatus.SupportsBatteryStatus = batteryStatusViewModelData.SupportsBatteryStatus;
                viewModel.BatteryStatus.Charging = batteryStatusViewModelData.Charging;
                viewModel.BatteryStatus.BatteryLow = batteryStatusViewModelData.BatteryLow;
                viewModel.BatteryStatus.PercentageLevel = batteryStatusViewModelData.PercentageLevel;
            }

            // A null pairing list becomes an empty one, which later makes HasPairingList false and
            // LastConnectedDevice null.
            var pairingList = new ObservableCollection<PairedDeviceViewModel>();
            if (device.PairingList != null)
            {
                foreach (var pd in device.PairingList)
                {
                    pairingList.Add(new PairedDeviceViewModel(pd.ProductName, pd.SerialNumber, pd.LastTimeConnected));
                }
            }

            // Only if the new PairingList differs from the one cached in the viewModel, update the cached (viewModel) collection.
            if (!pairingList.SequenceEqual(viewModel.PairingList))
            {
                // The list is refilled in place rather than reassigned, so the view model keeps
                // the same collection instance.
                viewModel.PairingList.Clear();
                foreach (var pd in pairingList)
                {
                    viewModel.PairingList.Add(pd);
                }
            }

            viewModel.HasPairingList = viewModel.PairingList.Count > 0;
            if (viewModel.HasPairingList)
            {
                // The newest LastTimeConnected wins; on a tie, FirstOrDefault picks the earliest
                // entry in list order. Example: times 10, 30, 30 select the second entry.
                var lastConnectedDate = viewModel.PairingList.Max(d => d.LastTimeConnected);
                var lastConnectedDevice = viewModel.PairingList.FirstOrDefault(d => d.LastTimeConnected == lastConnectedDate);
                viewModel.LastConnectedDevice = lastConnectedDevice;
            }
            else
            {
                viewModel.LastConnectedDevice = null;
            }

            var softphoneStatusCollection = new ObservableCollection<SoftphoneStatusViewModel>();
            // Builds a fresh status for each softphone and checks whether the device is the
            // softphone's selected audio input. Only integrations that are connected and not
            // already showing information are checked.
            foreach (var sp in device.SoftphoneStatusCollection)
            {
                var ss = new SoftphoneStatusViewModel(sp.SoftphoneName, sp.IntegrationState)
                             {
                                 IsPreferredSoftphone = sp.IsPreferredSoftphone
                             };

                if (sp.IntegrationState.Connected && !ss.ShowInformation)
                {
                    if (sp.SupportsAudioInputDevice)
                    {
                        // An audio input of "*" skips the name check and leaves the status as
                        // constructed.
                        if (sp.AudioInputDevice != "*")
                        {
                            // A null or empty input means no device is selected in the softphone,
                            // so it is reported as not connected with the standard message.
                            if (string.IsNullOrEmpty(sp.AudioInputDevice))
                            {
                                ss.Connected = false;
                                ss.ShowInformation = true;
                                ss.Information = string.Format(THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, sp.SoftphoneName);
                            }
                            else if (device.HasAudioName)
                            {
                                // The names match if either contains the other, case-sensitively.
                                // Example: audio name "Alpha Headset" matches input "Alpha"; input
                                // "Beta" does not, so the softphone is shown as not connected.
                                if (!device.AudioName.Contains(sp.AudioInputDevice) && !sp.AudioInputDevice.Contains(device.AudioName))
                                {
                                    ss.Connected = false;
                                    ss.ShowInformation = true;
                                    ss.Information = string.Format(THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, sp.SoftphoneName);
                                }
                            }
                            else
                            {
                                // Without an audio name, the product name is matched the same way.
                                // A device without a name matches nothing.
                                if (device.Name == null || (!device.Name.Contains(sp.AudioInputDevice) && !sp.AudioInputDevice.Contains(device.Name)))
                                {
                                    ss.Connected = false;
                                    ss.ShowInformation = true;
                                    ss.Information = string.Format(THE_DEVICE_IS_NOT_SELECTED_AS_AUDIO_DEVICE, sp.SoftphoneName);
                                }
                            }
                        }
                    }
                    else
                    {
                        // For Unmanaged softphones (i.e. no audio in/out information is available),
                        // always show an info text in the health status
                        ss.ShowInformation = true;
                        // Unlike the mismatch cases, Connected is not cleared here.
                        ss.Information = string.Format("You might have to select the device as audio device in {0}", sp.SoftphoneName);
                    }
                }

                softphoneStatusCollection.Add(ss);
            }

            // We have to use SequenceEqual when comparing SoftphoneStatusCollections, because a normal equal operator does not compare the objects within the collections.
            // This leads to the issue that a change in a softphone status does not result in an update of the softphone status collection.
            if (!softphoneStatusCollection.SequenceEqual(viewModel.SoftphoneStatusCollection))
            {
                // With a different count, every item is replaced. With the same count, the
                // existing item objects are kept and fields are copied by position, so old item i
                // takes the values of new item i.
                if (softphoneStatusCollection.Count != viewModel.SoftphoneStatusCollection.Count)
                {
                    viewModel.SoftphoneStatusCollection.Clear();
                    foreach (var sp in softphoneStatusCollection)
                    {
                        viewModel.SoftphoneStatusCollection.Add(sp);
                    }
                }
                else
                {
                    var index = 0;
                    foreach (var sp in viewModel.SoftphoneStatusCollection)
                    {
                        sp.SoftphoneName = softphoneStatusCollection[index].SoftphoneName;
                        sp.Connected = softphoneStatusCollection[index].Connected;
                        sp.Information = softphoneStatusCollection[index].Information;
                        // ShowInformation is recomputed from the Information text, not copied, so
                        // it is true exactly when a message is present.
                        sp.ShowInformation = !string.IsNullOrEmpty(softphoneStatusCollection[index].Information);
                        sp.IsPreferredSoftphone = softphoneStatusCollection[index].IsPreferredSoftphone;
                        index++;
                    }
                }
            }

            viewModel.SupportsSettingsForCurrentFirmwareVersion = device.SupportsSettingsForCurrentFirmwareVersion;
            viewModel.HasSettings = device.HasSettings;
            viewModel.HasUnwrittenSettings = device.HasUnsavedChanges;
            // True when any setting in any group is protected; no groups or no settings gives
            // false.
            viewModel.HasProtectedSettings = device.SettingsGroup.SelectMany(sg => sg.Settings).Any(s => s.IsProtected);
            
            var groupHeaders = new ObservableCollection<GroupHeaderViewModel>();

            // Each group becomes a fresh GroupHeaderViewModel holding one view model per
            // recognised setting, each tied to this tile's Id and the mediator.
            foreach (var groupHeader in device.SettingsGroup)
            {
                var settings = new GroupHeaderViewModel(groupHeader.Name, groupHeader.HelpText, groupHeader.DefaultExpanded);
                foreach (var setting in groupHeader.Settings)
                {
                    // The type tests below are separate ifs, not else-ifs. A setting matching none
                    // of them is skipped, and one that is an instance of several of these types
                    // gets one view model per match.
                    var filePickerSetting = setting as FilePickerSetting;

                    if (filePickerSetting != null)
                    {
                        var fileSettingViewModel = new FilePickerViewModel(
                            mediatorFacade, 
                            viewModel.Id, 
                            filePickerSetting.Id,
                            filePickerSetting.Name,
                            filePickerSetting.FileName,
                            filePickerSetting.DefaultFileName,
                            filePickerSetting.DefaultExt,
                            filePickerSetting.Filter,
                            filePickerSetting.CheckFileExists,
                            filePickerSetting.InitialDirectory,
                            filePickerSetting.DialogTitle,
                            filePickerSetting.ButtonText,
                            filePickerSetting.HelpText,
                            filePickerSetting.Enabled,
                            filePickerSetting.CanInvoke,
                            filePickerSetting.IsProtected);

                        settings.Settings.Add(fileSettingViewModel);
                    }
                   
                    var staticTextSetting = setting as StaticTextSetting;
                    if (staticTextSetting != null)
                    {
                        var staticTextViewModel = new StaticTextViewModel(
                            mediatorFacade,
                            viewModel.Id,
                            staticTextSetting.Id,
                            staticTextSetting.Name,
                            staticTextSetting.Text,
                            staticTextSetting.HelpText,
                            staticTextSetting.Enabled,
                            staticTextSetting.CanInvoke,
                            staticTextSetting.IsProtected);

                        settings.Settings.Add(staticTextViewModel);
                    }

                    var boolSetting = setting as BoolSetting;

                    if (boolSetting != null)
                    {
                        var boolSettingViewModel = new BoolViewModel(
                            mediatorFacade, 
                            viewModel.Id,
                            boolSetting.Id,
                            boolSetting.Name,
                            boolSetting.Value,
                            boolSetting.HelpText,
                            boolSetting.Enabled,
                            boolSetting.CanInvoke,
                            boolSetting.IsProtected);

                        settings.Settings.Add(boolSettingViewModel);
                    }

                    var listSetting = setting as ListSetting;

                    if (listSetting != null)
                    {
                        var listSettingViewModel = new ListViewModel(
                            mediatorFacade, 
                            viewModel.Id,
                            listSetting.Id,
                            listSetting.Name,
                            listSetting.Value,
                            listSetting.Values,
                            listSetting.HelpText,
                            listSetting.Enabled,
                            listSetting.CanInvoke,
                            listSetting.IsProtected);

                        settings.Settings.Add(listSettingViewModel);
                    }

                    var deleteListSetting = setting as DeleteListSetting;
                    if (deleteListSetting != null)
                    {
                        var deleteListViewModel = new DeleteListViewModel(
                            mediatorFacade,
                            viewModel.Id,
                            deleteListSetting.Id,
                            deleteListSetting.Name,
                            deleteListSetting.Value,
                            deleteListSetting.Values,
                            deleteListSetting.HelpText,
                            deleteListSetting.Enabled,
                            deleteListSetting.CanInvoke,
                            deleteListSetting.IsProtected);
                        settings.Settings.Add(deleteListViewModel);
                    }

                    var textSetting = setting as TextSetting;

                    if (textSetting != null)
                    {
                        var textSettingViewModel = new TextViewModel(
                            mediatorFacade, 
                            viewModel.Id,
                            textSetting.Id,
                            textSetting.Name,
                            textSetting.Value,
                            textSetting.MinLength,
                            textSetting.MaxLength,
                            textSetting.RegexPattern,
                            textSetting.RegexPatternErrorMessage,
                            textSetting.HelpText,
                            textSetting.Enabled,
                            textSetting.CanInvoke,
                            textSetting.IsProtected);

                        settings.Settings.Add(textSettingViewModel);
                    }

                    var buttonSetting = setting as ButtonSetting;

                    if (buttonSetting != null)
                    {
                        var buttonSettingViewModel = new ButtonViewModel(
                            mediatorFacade, 
                            viewModel.Id,
                            buttonSetting.Id,
                            buttonSetting.Name,
                            buttonSetting.ButtonText,
                            buttonSetting.HelpText,
                            buttonSetting.Enabled,
                            buttonSetting.CanInvoke,
                            buttonSetting.IsProtected);

                        settings.Settings.Add(buttonSettingViewModel);
                    }
                }

                groupHeaders.Add(settings);
            }

            // Same scheme as the softphones: a different group count replaces every group;
            // otherwise the existing groups are kept and updated one by one.
            if (!groupHeaders.SequenceEqual(viewModel.SettingsGroups))
            {
                if (viewModel.SettingsGroups.Count != groupHeaders.Count)
                {
                    viewModel.SettingsGroups.Clear();
                    foreach (var groupHeader in groupHeaders)
                    {
                        viewModel.SettingsGroups.Add(groupHeader);
                    }
                }
                else
                {
                    foreach (var viewModelGroupHeader in viewModel.SettingsGroups)
                    {
                        // Groups are paired by Name. The inner loop does not stop at the first
                        // hit, so with duplicate names the last new group wins, and an existing
                        // group with no namesake is left unchanged.
                        GroupHeaderViewModel groupHeader = null;
                        foreach (var gh in groupHeaders)
                        {
                            if (gh.Name == viewModelGroupHeader.Name)
                            {
                                groupHeader = gh;
                            }
                        }

                        if (groupHeader != null)
                        {
                            // Only the Settings of a matched group are reconciled; the other
                            // header values of the new group are not copied over.
                            if (!viewModelGroupHeader.Settings.SequenceEqual(groupHeader.Settings))
                            {
                                if (viewModelGroupHeader.Settings.Count != groupHeader.Settings.Count)
                                {
                                    viewModelGroupHeader.Settings.Clear();
                                    foreach (var setting in groupHeader.Settings)
                                    {
                                        viewModelGroupHeader.Settings.Add(setting);
                                    }
                                }
                                else
                                {
                                    // With the same count, positions where the new and old
                                    // settings differ by Equals are collected first, and only
                                    // those slots get the new view models. Example: if only index
                                    // 2 differs, only Settings[2] is replaced and the other
                                    // instances stay in place.
                                    var notPartofSequenceIndices = new System.Collections.Generic.List<int>();
                                    int index = 0;
                                    foreach (var setting in groupHeader.Settings)
                                    {
                                        if (!setting.Equals(viewModelGroupHeader.Settings[index]))
                                        {
                                            notPartofSequenceIndices.Add(index);
                                        }

                                        index++;
                                    }

                                    foreach (var ind in notPartofSequenceIndices)
                                    {
                                        viewModelGroupHeader.Settings[ind] = groupHeader.Settings[ind];
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Changes related to audio and communications link.
            var online = !device.IsOffline;
            // All is true on an empty sequence, so a device with no softphones counts as connected
            // and ready. The second test reads the view model's collection after the
            // reconciliation above, so its ShowInformation values reflect this update.
            var connectedAndReady = device.SoftphoneStatusCollection.All(sp => sp.IntegrationState.Connected)
                               && viewModel.SoftphoneStatusCollection.All(sp => !sp.ShowInformation);
            viewModel.IsOnline = online;
            viewModel.IsOffline = !online;
            // Ready and not-ready share all other conditions and differ only in connectedAndReady,
            // so at most one is true. Both are false when the device is offline, has no audio
            // name, or supports a connected headset that is not connected. Example: online, with
            // an audio name, no headset support and one softphone showing a hint gives not ready.
            viewModel.IsOnlineAndReady = online && device.HasAudioName && connectedAndReady && (!device.SupportsConnectedHeadset || device.IsHeadsetConnected);
            viewModel.IsOnlineButNotReady = online && device.HasAudioName && !connectedAndReady && (!device.SupportsConnectedHeadset || device.IsHeadsetConnected);
            
            // Set values for link status line
            viewModel.SupportsAudioLink = device.SupportsAudioLink;
            viewModel.CanSetAudioLink = device.CanSetAudioLink;
            viewModel.AudioLink = device.AudioLink;
            viewModel.ShowAudioLink = device.ShowAudioLink;			
			
            viewModel.SupportsCommunicationLink = device.SupportsCommunicationLink;
            viewModel.CanSetCommunicationLink = device.CanSetCommunicationLink;
            viewModel.CommunicationLink = device.CommunicationLink;
            viewModel.ShowCommunicationLink = device.ShowCommunicationLink;

            viewModel.SupportsEnterPairingMode = device.SupportsEnterPairingMode;
            viewModel.CanEnterPairingMode = device.CanEnterPairingMode;

            viewModel.SupportsClearPairingList = device.SupportsClearPairingList;
            viewModel.CanClearPairingList = device.CanClearPairingList;

            viewModel.SupportsConnectedHeadset = device.SupportsConnectedHeadset;
            viewModel.IsHeadsetConnected = device.IsHeadsetConnected;

            viewModel.SupportsAutoPairing = device.SupportsAutoPairing;
            viewModel.CanSetAutoPairing = device.CanSetAutoPairing;
            viewModel.AutoPairing = device.AutoPairing;

            // A dashboard tile's handler reacts to SupportsConnectToBleEnabler change
            // notifications and may force HideDevice to true.
            viewModel.SupportsConnectToBleEnabler = device.SupportsConnectToBleEnabler;
            viewModel.IsBleEnablerConnectable = device.IsBleEnablerConnectable;
        }
    }
}
