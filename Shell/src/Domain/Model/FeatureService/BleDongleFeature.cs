/*
 * Keeps a table of attached Bluetooth dongle plugins and turns their scanner events and mediator
 * requests into device-plugin updates and UI messages. USB HID dongles are held in one dictionary
 * and offline dongles in another, both keyed by serial number. Mediator sinks translate request
 * bags into search, pair, delete, connect and disconnect operations; each of these runs as a
 * work-queue action that looks its dongle up by serial number when it executes. Scanner events add
 * or remove child Bluetooth devices through the device plugin service and set the BLE-enabler
 * flags on merged plugins. Most paths end in CollectAndSendBleDongleInfo, which republishes the
 * full dongle list.
 */
namespace Shell.Domain.Model.FeatureService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Shell.Domain.DataTransferObjects;
    using Shell.Domain.Model.Configuration;
    using Shell.Domain.Model.Configuration.ConfigurationModels;
    using Shell.Domain.Model.DevicePluginMergeService;
    using Shell.Domain.Model.DevicePluginService;
    using Shell.Domain.Model.DomainService;
    using Shell.Domain.Model.ErrorReportingService;
    using Shell.Domain.Model.MEFParts;
    using Shell.Domain.Synchronization;
    using Shell.Domain.Types;
    using Shell.Technical_Services.Messaging;
    using UsbDeviceInfo;
    using ChildDeviceScannerInterface;
    using DevicePluginInterface;
    using BluetoothLowEnergyDongleFeatureInterface;
    using Shell.Domain.Model.DevicePluginService.Fabrication;
    using BluetoothLowEnergyDongleFeatureInterface.Types;

    /// <summary>
    /// Handles the logic related to the BleDongleFeature
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class BleDongleFeature : IFeature
    {
        /// <summary>
        /// Compared against a paired device's MajorType: a device whose MajorType equals this value
        /// is never treated as wireless when it connects.
        /// </summary>
        private const int gnVendorIdDevice = 0xFD;

        /// <summary>
        /// Used two ways: a device that reports Connected is added as a child device only when its
        /// GnpAddress equals this value, and DisconnectAddress falls back to it for an address that
        /// is not in the pairing list.
        /// </summary>
        private const byte defaultGnpAddress = 4;

        /// <summary>
        /// Offline dongles keyed by plugin serial number. CollectAndSendBleDongleInfo lists one of
        /// these only when no USB dongle has the same serial number.
        /// </summary>
        private Dictionary<string, IDevicePlugin> offlineDevicePlugins;
        /// <summary>
        /// USB HID dongles keyed by plugin serial number. Every lookup by a request's dongle serial
        /// number goes through this dictionary, and every value is later cast to
        /// IBluetoothLowEnergyDongleFeature.
        /// </summary>
        private Dictionary<string, IDevicePlugin> usbDevicePlugins;
        /// <summary>
        /// Receives the actions built by the request handlers and scanner event handlers, so
        /// scanner calls and device-plugin changes run when the queue executes them rather than on
        /// the caller's thread.
        /// </summary>
        private IWorkQueue workQueue;
        private IMEFParts mefParts;
        private IConfiguration configuration;
        private IDevicePluginService devicePluginService;
        private IDevicePluginMergeService devicePluginMergeService;
        private IMediatorFacade mediatorFacade;
        private readonly IErrorReportingService errorReportingService;
       
        /// <summary>
        /// Initializes a new instance of the <see cref="BleDongleFeature"/> class.
        /// </summary>
        /// <param name="mefParts">The MEF parts.</param>
        /// <param name="configuration">The configuration.</param>
        /// <param name="devicePluginService">The device plugin service.</param>
        /// <param name="devicePluginMergeService">The device plugin merge service.</param>
        /// <param name="workQueue">The work queue.</param>
        /// <param name="mediatorFacade">The mediator facade.</param>
        public BleDongleFeature(
            IMEFParts mefParts,
            IConfiguration configuration,
            IDevicePluginService devicePluginService,
            IDevicePluginMergeService devicePluginMergeService,
            IWorkQueue workQueue,
            IMediatorFacade mediatorFacade,
            IErrorReportingService errorReportingService)
        {
            // Dependencies are stored exactly as passed; nothing here checks them for null, so a
            // null service fails later at its first use.
            this.mefParts = mefParts;
            this.configuration = configuration;
            this.devicePluginService = devicePluginService;
            this.devicePluginMergeService = devicePluginMergeService;
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.errorReportingService = errorReportingService;

			// Both dictionaries exist before any event subscription or mediator registration
			// below, because those can call back into methods that read them.
			offlineDevicePlugins = new Dictionary<string, IDevicePlugin>();
            usbDevicePlugins = new Dictionary<string, IDevicePlugin>(); 
            
            // Added and updated merged plugins go to one handler, so a plugin that only gains
            // Bluetooth support on an update is still matched against the pairing lists.
            devicePluginMergeService.DevicePluginAdded += OnDevicePluginAddedOrUpdated;
            devicePluginMergeService.DevicePluginUpdated += OnDevicePluginAddedOrUpdated;
            
            // Registration makes the methods marked MediatorMessageSink below receive the matching
            // request bags.
            mediatorFacade.Register(this);
        }

        ~BleDongleFeature()
        {
            // Undoes the mediator registration made in the constructor when the instance is
            // finalized.
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Dispatches on the runtime type of the plugin's Id: a USB HID dongle is stored and its
        /// scanner wired up, an offline dongle is stored only, and any other plugin just triggers a
        /// republish. Calling this again with the same serial number replaces the stored entry.
        /// </summary>
        public void AddDevicePlugin(object plugin)
        {
            // The argument must be an IDevicePlugin; any other object makes this cast throw
            // InvalidCastException.
            var addedPlugin = (IDevicePlugin)plugin;
            if (addedPlugin.Id is UsbHidDeviceIdentifier)
            {
				// The entry is stored before the cast to IBluetoothLowEnergyDongleFeature below,
				// so a USB HID plugin that lacks that interface throws there after it is already
				// in the dictionary.
				usbDevicePlugins[addedPlugin.SerialNumber] = addedPlugin;
            
				// For each BLE dongle, we attach to the scanning status change
                var bleDeviceEnabler = (IBluetoothLowEnergyDongleFeature)plugin;
                var bluetoothDeviceScanner = bleDeviceEnabler.BluetoothDeviceScanner;

                // These six subscriptions are the ones RemoveDevicePlugin detaches, so both lists
                // must change together or removed dongles keep raising events into this instance.
                bluetoothDeviceScanner.PropertyChanged += this.OnDevicePluginPropertyChanged;
                bluetoothDeviceScanner.DevicePaired += this.OnBleScannerDevicePaired;
                bluetoothDeviceScanner.DeviceDeleted += this.OnBleScannerDeviceDeleted;
                bluetoothDeviceScanner.DeviceSearchResult += this.OnBleScannerDeviceSearchResult;
                bluetoothDeviceScanner.PairedDeviceUpdated += this.OnBleScannerPairedDeviceUpdated;
                bluetoothDeviceScanner.PairedDeviceConnectionStateChanged += this.OnBleScannerPairedDeviceConnectionStateChanged;

                // Replays devices that were paired before the dongle was attached through the same
                // handler used for new pairings, passing this as the sender. Each call only queues
                // an action, so the replay completes before any of that work runs.
                foreach (var pairedDevice in bleDeviceEnabler.BluetoothDeviceScanner.PairingList)
                {
                    this.OnBleScannerDevicePaired(this, pairedDevice);
                }
            }
            else if (addedPlugin.Id is OfflineDeviceIdentifier)
            {
				// For each offline dongle
				offlineDevicePlugins[addedPlugin.SerialNumber] = addedPlugin;
            }
            
            // Runs synchronously on the caller's thread, so the UI sees the new dongle list
            // without waiting for the replayed pairings queued above.
            this.CollectAndSendBleDongleInfo();
        }

        /// <summary>
        /// Mirrors AddDevicePlugin: a USB HID dongle is removed from the dictionary, its paired
        /// devices are detached from the device plugin service, and its scanner events are
        /// unsubscribed. An offline dongle is just removed from its dictionary.
        /// </summary>
        public void RemoveDevicePlugin(object plugin)
        {
            var removedPlugin = (IDevicePlugin)plugin;
            if (removedPlugin.Id is UsbHidDeviceIdentifier)
            {
                // Dictionary.Remove returns false without throwing when the serial number is not
                // present, so removing an unknown dongle is harmless here.
                usbDevicePlugins.Remove(removedPlugin.SerialNumber);        
            
                var bleDeviceEnabler = (IBluetoothLowEnergyDongleFeature)plugin;
                var bluetoothDeviceScanner = bleDeviceEnabler.BluetoothDeviceScanner;

                // Every paired device of the dongle is torn down here, whether or not it is
                // currently connected, so no child device stays behind without a host dongle.
                foreach (var pairedDevice in bleDeviceEnabler.BluetoothDeviceScanner.PairingList)
                {
                    // Merged plugins are matched by taking the paired device's Bluetooth address
                    // as their serial number; clearing the flag tells the UI the device can no
                    // longer be reached through an enabler.
                    var foundDevice = devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == pairedDevice.BluetoothAddress);
                    if (foundDevice != null)
                        foundDevice.SupportsConnectToBleEnabler = false;

                    // Built with supportsGnProtocol true, the same way OnBleScannerDeviceDeleted
                    // builds the info it removes.
                    this.devicePluginService.RemoveBluetoothDevice(this.BuildChildDeviceInfo(pairedDevice, true), false);
                }

                // Detaching after the loop means a scanner event raised during the teardown still
                // reaches the handlers; anything they queue finds the dongle already missing from
                // usbDevicePlugins.
                bluetoothDeviceScanner.PropertyChanged -= this.OnDevicePluginPropertyChanged;
                bluetoothDeviceScanner.DeviceDeleted -= this.OnBleScannerDeviceDeleted;
                bluetoothDeviceScanner.DevicePaired -= this.OnBleScannerDevicePaired;
                bluetoothDeviceScanner.DeviceSearchResult -= this.OnBleScannerDeviceSearchResult;
                bluetoothDeviceScanner.PairedDeviceUpdated -= this.OnBleScannerPairedDeviceUpdated;
                bluetoothDeviceScanner.PairedDeviceConnectionStateChanged -= this.OnBleScannerPairedDeviceConnectionStateChanged;
            }
            else if (removedPlugin.Id is OfflineDeviceIdentifier)
            {
				offlineDevicePlugins.Remove(removedPlugin.SerialNumber);
            }

            // Republishes synchronously so the removed dongle disappears from the UI list straight
            // away.
            this.CollectAndSendBleDongleInfo();
        }

        [MediatorMessageSink("RequestBleDongleInfoMessageBag")]
        private void RequestBleDongleInfo(RequestBleDongleInfoMessageBag bag)
        {
            // Queued rather than called directly, so the reply is built on the work queue after
            // any scanner work queued before it.
            Action action = () => this.CollectAndSendBleDongleInfo();
            this.workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestStartSearchMessageBag")]
        private void RequestStartSearch(RequestStartSearchMessageBag bag)
        {
			// Always asks for SearchType.All with a timeout of 30; the request bag carries no
			// search type or timeout of its own.
			this.StartSearch(bag.Id, bag.BleDongleSerialNumber, SearchType.All, 30);
        }

        [MediatorMessageSink("RequestStopSearchMessageBag")]
        private void RequestStopSearch(RequestStopSearchMessageBag bag)
        {
			this.StopSearch(bag.Id, bag.BleDongleSerialNumber);
        }

        [MediatorMessageSink("RequestPairAddressMessageBag")]
        private void RequestPairAddress(RequestPairAddressMessageBag bag)
        {
            // The bag's Id is only used to tag an end-user error report if the pairing action
            // throws.
            this.PairAddress(bag.Id, bag.BleDongleSerialNumber, bag.TargetBluetoothAddress, bag.IsBlePairing);
        }

        [MediatorMessageSink("RequestDeletePairingListRecordMessageBag")]
        private void RequestDeletePairingListRecord(RequestDeletePairingListRecordMessageBag bag)
        {
            // The bag's target device serial number is passed on as the target Bluetooth address;
            // DeletePairingListRecord compares it with BluetoothAddress entries in the pairing
            // lists.
            this.DeletePairingListRecord(bag.BleDongleSerialNumber, bag.TargetDeviceSerialNumber);
        }

        /// <summary>
        /// Fills in a missing dongle serial number by searching the pairing lists before queuing
        /// the connect.
        /// </summary>
        [MediatorMessageSink("RequestConnectAddressMessageBag")]
        private void RequestConnectAddress(RequestConnectAddressMessageBag bag)
        {
            var bleDongleSerialNumber = bag.BleDongleSerialNumber;
            // if hosting BT dongle is not known, find it
            if (bleDongleSerialNumber == null)
            {
                // Takes the first USB dongle whose pairing list contains the target address, in
                // the dictionary's enumeration order. Example: dongles D1 and D2 both pair AA:BB,
                // request has no dongle serial, so the serial of whichever comes first is used.
                // Cast<> throws if a stored plugin is not an IBluetoothLowEnergyDongleFeature.
                foreach (var bleDevicePlugin in this.usbDevicePlugins.Values.Cast<IBluetoothLowEnergyDongleFeature>().Where(bleDongle => bleDongle.BluetoothDeviceScanner.PairingList.Any(d => d.BluetoothAddress == bag.TargetBluetoothAddress)))
                {
                    bleDongleSerialNumber = ((IDevicePlugin)bleDevicePlugin).SerialNumber;
                    break;
                }
            }

            // if BT dongle was not found, there is no reason to try to make a connection to it
            if (bleDongleSerialNumber == null)
            {
                // Nothing is queued and no error is reported when no dongle pairs the target
                // address.
                return;
            }

            // The serial number is only resolved here; the queued action looks the dongle up again
            // when it runs and exits quietly if it is gone by then.
            this.ConnectAddress(bleDongleSerialNumber, bag.TargetBluetoothAddress, bag.IsBleConnection);
        }

        [MediatorMessageSink("RequestDisconnectAddressMessageBag")]
        private void RequestDisconnectAddress(RequestDisconnectAddressMessageBag bag)
        {
            var bleDongleSerialNumber = bag.BleDongleSerialNumber;
            // if hosting BT dongle is not known, find it
            if (bleDongleSerialNumber == null)
            {
                // Unlike the connect lookup, a dongle qualifies only when the target address is
                // both in its pairing list and in the Connected state there. A device that is
                // paired but disconnected yields no dongle, and the request is dropped.
                foreach (var bleDevicePlugin in this.usbDevicePlugins.Values.Cast<IBluetoothLowEnergyDongleFeature>().Where(bleDongle => bleDongle.BluetoothDeviceScanner.PairingList.Any(d => d.BluetoothAddress == bag.TargetBluetoothAddress && d.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected)))
                {
                    bleDongleSerialNumber = ((IDevicePlugin)bleDevicePlugin).SerialNumber;
                    break;
                }
            }

            // if BT dongle was not found, there is no reason to try to disconnect through it
            if (bleDongleSerialNumber == null)
            {
                return;
            }

            // The queued action repeats the lookup by serial number when it runs.
            this.DisconnectAddress(bleDongleSerialNumber, bag.TargetBluetoothAddress);
        }
        
        /// <summary>
        /// Builds the work and queues it; the caller returns before the scanner is touched, and
        /// failures surface only as messages.
        /// </summary>
        private void StartSearch(int id, string serialNumber, SearchType searchType, int timeout)
        {
            // A missing dongle or a dongle without a scanner ends the action silently; only
            // exceptions raised by the scanner produce an error report.
            Action action = () =>
                {
                    try
                    {
                        // Get the ble dongle
                        var foundDongle = this.usbDevicePlugins.FirstOrDefault(plugin => plugin.Key == serialNumber).Value;
                        if (foundDongle == null)
                        {
                            return;
                        }

                        var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                        // get the scanner
                        var scanner = bleDongle.BluetoothDeviceScanner;
                        if (scanner == null)
                        {
                            return;
                        }

                        // A search already in progress is stopped first, so the request restarts
                        // the search with the new type and timeout rather than failing. If the
                        // scanner reports it cannot stop, StartSearch is called anyway.
                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }

                        scanner.StartSearch(searchType, timeout);
                    }
                    catch (Exception exception)
                    {
                        // Marked critical and tagged with the request Id so the UI can link the
                        // failure to the request that caused it.
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to start search",
                                Description = "It was not possible to starte a search for Bluetooth devices. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        // Both the end-user message and the error report are sent for every
                        // failure, and the exception is swallowed so the work queue carries on
                        // with the next action.
                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "StartSearch", false);
                    }
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Same lookup and error path as StartSearch, but it only stops; when the scanner is not
        /// searching or cannot stop, the action does nothing.
        /// </summary>
        private void StopSearch(int id, string serialNumber)
        {
            Action action = () =>
                {
                    try
                    {
                        // Get the ble dongle
                        var foundDongle = this.usbDevicePlugins.FirstOrDefault(plugin => plugin.Key == serialNumber).Value;
                        if (foundDongle == null)
                        {
                            return;
                        }

                        var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                        // get the scanner
                        var scanner = bleDongle.BluetoothDeviceScanner;
                        if (scanner == null)
                        {
                            return;
                        }

                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to stop search",
                                Description = "It was not possible to stop the search for Bluetooth devices. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "StopSearch", false);
                    }
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Unlike StartSearch, the scanner is not checked for null here; a dongle without a scanner
        /// throws inside the try and is reported as a pairing failure.
        /// </summary>
        private void PairAddress(int id, string serialNumber, string targetBluetoothAddress, bool isBlePairing)
        {
            Action action = () =>
                {
                    try
                    {
                        var foundDongle = this.usbDevicePlugins.FirstOrDefault(plugin => plugin.Key == serialNumber).Value;
                        if (foundDongle == null)
                        {
                            return;
                        }

                        var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                        var scanner = bleDongle.BluetoothDeviceScanner;

                        // Any running search is stopped before pairing, as is done before
                        // deleting, connecting and disconnecting.
                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }

                        // When the dongle reports it cannot pair, the request is dropped without
                        // any message.
                        if (bleDongle.CanPairAddress)
                        {
                            bleDongle.PairAddress(targetBluetoothAddress, isBlePairing);
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to initiate pairing procedure",
                                Description = "It was not possible to initiate the pairing procedure. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "PairAddress", false);
                    }
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Accepts an empty or unknown dongle serial number and then finds the dongle from the
        /// pairing lists instead.
        /// </summary>
        private void DeletePairingListRecord(string bleDongleSerialNumber, string targetBluetoothAddress)
        {
            Action action = () =>
                {
                    try
                    {
                        // Get the ble dongle
                        var bleDongle = string.IsNullOrEmpty(bleDongleSerialNumber) || !this.usbDevicePlugins.ContainsKey(bleDongleSerialNumber) ? this.usbDevicePlugins.Values.OfType<IBluetoothLowEnergyDongleFeature>().FirstOrDefault(d => d.BluetoothDeviceScanner.PairingList.Any(p => p.BluetoothAddress == targetBluetoothAddress)) : (IBluetoothLowEnergyDongleFeature)this.usbDevicePlugins[bleDongleSerialNumber];

                        // The dongle comes from the given serial number when it is non-empty and
                        // stored; otherwise it is the first USB dongle whose pairing list contains
                        // the target address. Example: serial "X" not in the dictionary and
                        // address AA paired on D2 gives D2; no dongle pairs AA gives null and the
                        // action stops here.
                        if (bleDongle == null)
                        {
                            return;
                        }

                        var scanner = bleDongle.BluetoothDeviceScanner;

                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }

                        if (bleDongle.CanDeletePairingListRecord)
                        {
                            // The record is only deleted when the dongle allows it; the resulting
                            // DeviceDeleted event is what removes the child device and
                            // republishes.
                            bleDongle.DeletePairingListRecord(targetBluetoothAddress);
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to remove device",
                                Description = "It was not possible to remove the device. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC and retry the procedure.",
                                Exception = exception
                            }
                        };

                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "DeletePairingListRecord", false);
                    }
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Takes no request Id, so the error message built below leaves Id unset.
        /// </summary>
        private void ConnectAddress(string serialNumber, string targetBluetoothAddress, bool isBleConnection)
        {
            Action action = () =>
                {
                    try
                    {
                        var foundDongle = this.usbDevicePlugins.FirstOrDefault(plugin => plugin.Key == serialNumber).Value;
                        if (foundDongle == null)
                        {
                            return;
                        }

                        var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                        var scanner = bleDongle.BluetoothDeviceScanner;

                        // Stopping a running search first clears the way for the connection
                        // attempt.
                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }
                        
                        // make sure no other devices are connected before trying to establish the connection
                        var connectedDev = scanner.PairingList.FirstOrDefault(d => d.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected);
                        // Only the first connected entry in the pairing list is disconnected, and
                        // only when the dongle allows disconnecting; if it does not, the connect
                        // is still attempted below.
                        if (connectedDev != null && bleDongle.CanDisconnectAddress)
                        {
                            // The pairing list entry supplies the disconnect arguments: true when
                            // its connection type is Classic, and its GnpAddress narrowed to a
                            // byte.
                            bleDongle.DisconnectAddress(connectedDev.BluetoothAddress, connectedDev.ConnectionInfo.ConnectionType == BluetoothConnectionType.Classic, (byte)connectedDev.ConnectionInfo.GnpAddress);                                                                                
                            // give BT adapter som time to update its internal connection states
                            System.Threading.Thread.Sleep(1000);
                        }

                        // Runs even if the target was the device just disconnected, so a connect
                        // request for an already connected address disconnects and then reconnects
                        // it.
                        if (bleDongle.CanConnectAddress)
                        {
                            bleDongle.ConnectAddress(targetBluetoothAddress, isBleConnection);
                        }                        
                    }
                    catch (Exception exception)
                    {
                        // No Id is set, so this report cannot be tied to a particular request.
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to connect to Bluetooth device",
                                Description = "It was not possible to connect. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "ConnectAddress", false);
                    }
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Same queued pattern as ConnectAddress, with the dongle chosen by
        /// RequestDisconnectAddress.
        /// </summary>
        private void DisconnectAddress(string serialNumber, string targetBluetoothAddress)
        {
            Action action = () =>
                {
                    try
                    {
                        var foundDongle = this.usbDevicePlugins.FirstOrDefault(plugin => plugin.Key == serialNumber).Value;
                        if (foundDongle == null)
                        {
                            return;
                        }

                        var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                        var scanner = bleDongle.BluetoothDeviceScanner;

                        if (scanner.IsSearching && scanner.CanStopSearch)
                        {
                            scanner.StopSearch();
                        }

                        if (bleDongle.CanDisconnectAddress)
                        {
                            // As in the implicit disconnect in ConnectAddress, the connection is
                            // named as the pairing list has it; an address not in the list is taken
                            // as a non-classic connection at defaultGnpAddress.
                            var device = scanner.PairingList.FirstOrDefault(d => d.BluetoothAddress == targetBluetoothAddress);
                            // Example: target AA listed as Classic with GnpAddress 2 gives (AA,
                            // true, 2); target AA not listed gives (AA, false, 4).
                            bleDongle.DisconnectAddress(targetBluetoothAddress,
                                device != null && device.ConnectionInfo.ConnectionType == BluetoothConnectionType.Classic,
                                device != null ? (byte)device.ConnectionInfo.GnpAddress : defaultGnpAddress);
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Error = new ErrorItem
                                {
                                    Critical = true,
                                    DateTime = DateTime.Now,
                                    Title = "Unable to disconnect Bluetooth device",
                                    Description = "It was not possible to disconnect. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                    Exception = exception
                                }
                        };

                        this.mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        this.errorReportingService.ReportError(exception, "DisconnectAddress", false);
                    }
                };

            this.workQueue.AddWork(action);
        }
        
        /// <summary>
        /// Called when a device plugin is added or updated.
        /// </summary>
        /// <param name="devicePlugin">The device plugin.</param>
        private void OnDevicePluginAddedOrUpdated(IDevicePluginAdapter devicePlugin)
        {
            // Plugins that do not support a Bluetooth connection are ignored, as are Bluetooth
            // plugins that no dongle has paired.
            if (devicePlugin.SupportsBluetoothConnection)
            {
                // A merged plugin matches when its serial number equals a Bluetooth address in any
                // USB dongle's pairing list. Cast<> throws if a stored plugin is not an
                // IBluetoothLowEnergyDongleFeature.
                if (this.usbDevicePlugins.Values.Cast<IBluetoothLowEnergyDongleFeature>().Any(bleEnabler => bleEnabler.BluetoothDeviceScanner.PairingList.Any(d => d.BluetoothAddress == devicePlugin.SerialNumber)))
                {
                    devicePlugin.SupportsConnectToBleEnabler = true;
                    // Connectable through the enabler only while not already connected over
                    // Bluetooth. Example: IsBluetoothConnected true gives IsBleEnablerConnectable
                    // false.
                    devicePlugin.IsBleEnablerConnectable = !devicePlugin.IsBluetoothConnected;
                    // Runs on the thread that raised the merge service event, not on the work
                    // queue.
                    this.CollectAndSendBleDongleInfo();
                }
            }          
        }

        private void OnDevicePluginPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to IsSearching republish the dongle list; every other scanner property
            // change is ignored.
            if (e.PropertyName == "IsSearching")
            {
                Action action = this.CollectAndSendBleDongleInfo;
                this.workQueue.AddWork(action);
            }
        }

        private void OnBleScannerDeviceDeleted(object sender, BluetoothDeviceInfo deviceInfo)
        {
            // Queued so the removal runs in order with the other scanner work.
            Action action = () =>
                {
                    // The info is built with supportsGnProtocol true, as in RemoveDevicePlugin.
                    var childDeviceInfo = this.BuildChildDeviceInfo(deviceInfo, true);
                    var foundPlugin = this.devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == childDeviceInfo.ChildDeviceSerialNumber);
                    if (foundPlugin != null)
                    {
                        foundPlugin.SupportsConnectToBleEnabler = false;
                        // The child device is removed only when a merged plugin with that serial
                        // number exists; otherwise the event only causes a republish.
                        this.devicePluginService.RemoveBluetoothDevice(childDeviceInfo, false);
                    }

                    this.CollectAndSendBleDongleInfo();
                };

            this.workQueue.AddWork(action);
        }

        private void OnBleScannerPairedDeviceUpdated(object sender, BluetoothDeviceInfo deviceInfo)
        {
            // A change to a paired device only republishes the dongle list; child devices and
            // plugin flags stay as they are.
            Action action = this.CollectAndSendBleDongleInfo;
            this.workQueue.AddWork(action);
        }

        private void OnBleScannerPairedDeviceConnectionStateChanged(object sender, BluetoothDeviceInfo deviceInfo)
        {
            Action action = () =>
                {
                    // Only the final Connected and Disconnected states are handled; any other
                    // state drops the event without a republish.
                    if (deviceInfo.ConnectionInfo.ConnectionState != BluetoothConnectionState.Connected && deviceInfo.ConnectionInfo.ConnectionState != BluetoothConnectionState.Disconnected)
                    {
                        return;
                    }

                    // Wireless requires a MajorType, a MajorType different from gnVendorIdDevice,
                    // and a wireless plugin that can be created for the device. Example: MajorType
                    // null gives false without calling CanCreate.
                    var isWireless = deviceInfo.MajorType.HasValue && (deviceInfo.MajorType.Value != gnVendorIdDevice) && WirelessDevicePluginFabrication.CanCreate(this.mefParts, this.BuildChildDeviceInfo(deviceInfo, true));
                    // The info is rebuilt with the computed flag, so a device that fails any
                    // wireless test is added with supportsGnProtocol false.
                    var childDeviceInfo = this.BuildChildDeviceInfo(deviceInfo, isWireless);

                    // A connected device is added as a child only at GnpAddress defaultGnpAddress;
                    // a connection at any other GnpAddress leaves the device plugins alone and
                    // only republishes.
                    if (deviceInfo.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected && deviceInfo.ConnectionInfo.GnpAddress == defaultGnpAddress)
                    {
                        this.devicePluginService.AddBluetoothDevice(childDeviceInfo, false);
                        var foundPlugin = this.devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == childDeviceInfo.ChildDeviceSerialNumber);
                        if (foundPlugin != null)
                        {
                            foundPlugin.SupportsConnectToBleEnabler = true;
                            foundPlugin.IsBleEnablerConnectable = false;
                        }
                    }

                    // A disconnect always removes the child device, and a merged plugin for it is
                    // flagged as connectable again first.
                    if (deviceInfo.ConnectionInfo.ConnectionState == BluetoothConnectionState.Disconnected)
                    {
                        // make sure that the device which has just disconnected, is not marked as unavailable
                        var foundPlugin = this.devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == childDeviceInfo.ChildDeviceSerialNumber);
                        if (foundPlugin != null)
                        {
                            foundPlugin.SupportsConnectToBleEnabler = true;
                            foundPlugin.IsBleEnablerConnectable = true;
                        }
                        this.devicePluginService.RemoveBluetoothDevice(childDeviceInfo, false);
                    }

                    // Republishes for both handled states, including a Connected state at a
                    // different GnpAddress where nothing else changed.
                    this.CollectAndSendBleDongleInfo();
                };

            this.workQueue.AddWork(action);
        }

        private void OnBleScannerDeviceSearchResult(object sender, SearchResultInfo deviceSearchInfo)
        {
            // Sends no error message and has no try/catch of its own.
            Action action = () =>
                {
                    // The indexer requires the parent dongle to still be in usbDevicePlugins when
                    // the action runs; otherwise it throws KeyNotFoundException.
                    var foundDongle = this.usbDevicePlugins[deviceSearchInfo.ParentSerialNumber];
                    var bleDongle = (IBluetoothLowEnergyDongleFeature)foundDongle;

                    // IsPaired tells the UI whether the found address is already in the parent
                    // dongle's pairing list; pairing lists of other dongles are not checked.
                    var isPaired = bleDongle.BluetoothDeviceScanner.PairingList.Any(bluetoothDeviceInfo => bluetoothDeviceInfo.BluetoothAddress == deviceSearchInfo.BluetoothAddress);
                    var message = new BluetoothDeviceScannerDeviceSearchResultMessageBag { DeviceSearchInfo = deviceSearchInfo, IsPaired = isPaired };
                    this.mediatorFacade.NotifyColleagues("BluetoothDeviceScannerDeviceSearchResultMessageBag", message);
                };

            this.workQueue.AddWork(action);
        }

        private void OnBleScannerDevicePaired(object sender, BluetoothDeviceInfo deviceInfo)
        {
            // Handles both live pairing events and the replay from AddDevicePlugin, so an already
            // paired device that is connected at attach time is added as a child device here.
            Action action = () =>
                {
                    // This wireless test only checks whether a wireless plugin can be created; it
                    // does not look at MajorType, and it decides the serial number of a newly
                    // cached model below.
                    var isWireless = WirelessDevicePluginFabrication.CanCreate(this.mefParts, this.BuildChildDeviceInfo(deviceInfo, true));

                    // Merged plugins are matched by taking the paired device's Bluetooth address
                    // as their serial number.
                    var foundPlugin = devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == deviceInfo.BluetoothAddress);

                    // Unlike the connection-state handler, a connected paired device is added
                    // whatever its GnpAddress.
                    if (deviceInfo.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected)
                    {
                        if (foundPlugin != null)
                        {                            
                            foundPlugin.SupportsConnectToBleEnabler = true;
                            foundPlugin.IsBleEnablerConnectable = false;
                        }
                        // The child device uses the stricter test that also requires a MajorType
                        // different from gnVendorIdDevice, so a device can be cached as wireless
                        // yet added with supportsGnProtocol false.
                        var isWirelessDevice = deviceInfo.MajorType.HasValue && (deviceInfo.MajorType.Value != gnVendorIdDevice) && WirelessDevicePluginFabrication.CanCreate(this.mefParts, this.BuildChildDeviceInfo(deviceInfo, true));
                        var childDeviceInfo = this.BuildChildDeviceInfo(deviceInfo, isWirelessDevice);
                        devicePluginService.AddBluetoothDevice(childDeviceInfo, false);
                    }
                    else
                    {
                        if (foundPlugin != null)
                        {                            
                            foundPlugin.SupportsConnectToBleEnabler = true;
                            foundPlugin.IsBleEnablerConnectable = true;
                        }

                        // A paired device that is not connected is remembered in the configuration
                        // cache so it can be listed without a live connection.
                        var cachedDeviceModels = this.configuration.GetAllCachedDeviceModels();

                        // A model is added only when the cache is null or holds no model whose
                        // serial number equals the Bluetooth address. A model cached under a free
                        // serial number never matches, so this check does not find it again on a
                        // later call.
                        if (cachedDeviceModels == null || cachedDeviceModels.All(d => d.SerialNumber != deviceInfo.BluetoothAddress))
                        {
                            // The Bluetooth name is preferred; an empty or null name falls back to
                            // the address. Example: name "" and address AA gives ProductName AA
                            // while CustomName stays "".
                            var productName = !string.IsNullOrEmpty(deviceInfo.BluetoothName) ? deviceInfo.BluetoothName : deviceInfo.BluetoothAddress;
                            
                            // The serial number is the Bluetooth address for a wireless device;
                            // otherwise the merge service picks a free serial number for the
                            // product name.
                            var cachedDeviceModel = new CachedDeviceModel
                                {
                                    ProductName = productName, 
                                    CustomName = deviceInfo.BluetoothName, 
                                    DateCreated = DateTime.Now, 
                                    MajorType = deviceInfo.MajorType, 
                                    SerialNumber = isWireless ? deviceInfo.BluetoothAddress : devicePluginMergeService.GetFreeDeviceSerialNumber(productName), 
                                    SubType = deviceInfo.Identifier
                                };

                            this.configuration.AddCachedDevice(cachedDeviceModel);
                        }
                    }

                    // Republishes for both the connected and the not-connected path.
                    this.CollectAndSendBleDongleInfo();
                };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Builds a fresh message each time from the current dictionaries rather than tracking
        /// changes, so every caller publishes the complete list.
        /// </summary>
        private void CollectAndSendBleDongleInfo()
        {
            // Collect BleDongle info and publish to the UI..
            var updateBleDongleInfoMessageBag = new UpdateBleDongleInfoMessageBag();

            // For each USB enabled dongle
            foreach (var usbDevicePlugin in this.usbDevicePlugins.Values)
            {
                // USB dongles are listed first, so when a serial number is also present offline
                // the USB plugin supplies the entry.
                var bleDongle = BleDongleDataModelBuilder.Build(usbDevicePlugin);
                updateBleDongleInfoMessageBag.BleDongles.Add(bleDongle);
            }
            
            // For each offline dongle
            foreach (var offlineDevicePlugin in this.offlineDevicePlugins.Values)
            {
                // don't add Bluetooth USB enabler dongles which already has been added
                if (updateBleDongleInfoMessageBag.BleDongles.Any(d => d.SerialNumber == offlineDevicePlugin.SerialNumber))
                {
                    continue;
                }

                // Reached only for offline dongles whose serial number no USB dongle has. Example:
                // USB S1 and offline S1, S2 give S1 (from USB) and S2.
                var bleDongle = BleDongleDataModelBuilder.Build(offlineDevicePlugin);
                updateBleDongleInfoMessageBag.BleDongles.Add(bleDongle);
            }            

            // Published synchronously from whichever thread called this, which is the work queue
            // for queued handlers and the caller's thread otherwise.
            this.mediatorFacade.NotifyColleagues("UpdateBleDongleInfoMessageBag", updateBleDongleInfoMessageBag);
        }

        /// <summary>
        /// Turns a scanner's device info into the ChildDeviceInfo used to add or remove a child
        /// device. supportsGnProtocol is passed straight to the ChildDeviceInfo constructor.
        /// </summary>
        private ChildDeviceInfo BuildChildDeviceInfo(BluetoothDeviceInfo deviceInfo, bool supportsGnProtocol)
        {
            var parentUsbHidDeviceInfo = deviceInfo.ParentUsbHidDeviceInfo;
            // The parent HID info is rebuilt from the scanner's device info into a new
            // UsbHidDeviceInfo, so the child info does not hold the scanner's own parent object.
            var parentHidDevice = new UsbHidDeviceInfo(parentUsbHidDeviceInfo.VendorId, parentUsbHidDeviceInfo.ProductId, parentUsbHidDeviceInfo.ProductName, parentUsbHidDeviceInfo.FirmwareVersion, parentUsbHidDeviceInfo.SerialNumber, parentUsbHidDeviceInfo.DeviceInstanceId);
            // Every top-level collection of the parent is copied into the new parent, keeping the
            // scanner's order.
            foreach (var topLevelCollection in deviceInfo.ParentUsbHidDeviceInfo.TopLevelCollections)
            {
                // FirmwareVersion is cloned, so the copy holds its own Version instance; a null
                // FirmwareVersion throws NullReferenceException here.
                var topLevelCollectionInfo = new UsbHidDeviceInterfaceInfo { Name = topLevelCollection.Name, DevicePath = topLevelCollection.DevicePath, FirmwareVersion = topLevelCollection.FirmwareVersion.Clone() as Version, MainUsagePage = topLevelCollection.MainUsagePage, MainUsagePageName = topLevelCollection.MainUsagePageName, ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId, ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId, ProductId = topLevelCollection.ProductId, SerialNumber = topLevelCollection.SerialNumber, VendorId = topLevelCollection.VendorId };
                parentHidDevice.TopLevelCollections.Add(topLevelCollectionInfo);
            }

            // Name, MajorType, Identifier and Bluetooth address come straight from the scanner's
            // info; only the parent device is rebuilt.
            return new ChildDeviceInfo(deviceInfo.BluetoothName, supportsGnProtocol, deviceInfo.MajorType, deviceInfo.Identifier, deviceInfo.BluetoothAddress, parentHidDevice);
        }
    }
}
