/*
 * Drives dongle and adapter requests through ProgramModel.Send and checks the bags the domain
 * publishes, which the per-test BagRecorder collects. Each test plugs a simulated dongle or
 * adapter and puts simulated headsets into BluetoothRange. It then waits on info, search-result
 * and device-model bags, or polls the wireless plugin list on the model's work queue. Every wait
 * polls every 20 ms and fails after 15 seconds. Dispose takes the headsets out of range, unplugs
 * their paths and then runs the fixture's cleanup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using BluetoothDongle;
using BluetoothLowEnergyDongleFeatureInterface.Types;
using FenlarioHidDevice;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model;
using Shell.Domain.Model.DomainService;
using Tests.DevicePlugins;
using Tests.Support;
using UsbHidDevice;
using Xunit;

namespace Tests.ShellBluetooth
{
    /// <summary>
    /// The Bluetooth jobs through BleDongleFeature, DevicePluginService and DomainService as
    /// ModelCollection joins them (the test run's ProgramModel), with simulated dongles and
    /// adapters (the dongle part's stand-in) and Evolve 75e headsets in range of them, created
    /// behind the dongle by the Evolve 75e part. Each test has its own devices.
    /// </summary>
    public class BluetoothJobsTests : DevicePluginFixture, IDisposable
    {
        /// <summary>
        /// Product ids handed to PlugDongle: the first yields a device that appears in the dongle
        /// info bags, the second one the tests see as an enabler that is not a BLE enabler.
        /// </summary>
        private const int BleDongle = 0x245D;
        private const int ClassicAdapter = 0xA345;
        /// <summary>
        /// Message keys the recorder filters on.
        /// </summary>
        private const string DongleInfo = "UpdateBleDongleInfoMessageBag";
        private const string DeviceModel = "CreateOrUpdateDeviceDataModelMessageBag";

        /// <summary>
        /// The shared program model, so other tests' devices may be present; the helpers filter by
        /// this test's serial numbers.
        /// </summary>
        private readonly ModelCollection model = ProgramModel.Model;
        private readonly BagRecorder recorder = new BagRecorder();
        /// <summary>
        /// Headsets created by this test, used to filter Wireless and to clean up in Dispose.
        /// </summary>
        private readonly List<SimulatedDevice> headsets = new List<SimulatedDevice>();

        public BluetoothJobsTests()
        {
            // xUnit builds a new instance per test, so this runs before each test.
            RegisterPackScheme();
        }

        [Fact]
        public void The_dongle_answers_with_its_info_finds_headsets_and_pairs_them_as_wireless_or_cached_devices()
        {
            this.PlugDongle(BleDongle, "BTD0000001");
            string first = this.Headset("50C2ED000011").SerialNumber, second = this.Headset("50C2ED000012").SerialNumber;
            // The dongle must appear in the info bags before requests naming its serial number are
            // sent.
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000001") != null);

            // The separate recorder keeps the wait below from matching the info bag the main
            // recorder already holds, so the match answers the request.
            using (var answer = new BagRecorder())
            {
                ProgramModel.Send("RequestBleDongleInfoMessageBag", new RequestBleDongleInfoMessageBag());
                var dongle = Dongle(answer.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000001") != null), "BTD0000001");
                Assert.Equal("Simulated dongle", dongle.ProductName);
                Assert.Equal("1.0.0", dongle.FirmwareVersion);
                Assert.True(dongle.AutoPairing);
                Assert.False(dongle.IsSearching);
                Assert.Empty(dongle.PairingList);
            }

            ProgramModel.Send("RequestStartSearchMessageBag", new RequestStartSearchMessageBag { BleDongleSerialNumber = "BTD0000001" });
            // Search results are read once the dongle reports that it is searching; SearchResult
            // then waits for each address.
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000001")?.IsSearching == true);
            Assert.False(this.SearchResult(first).IsPaired);
            Assert.Equal("Fenlario 75e", this.SearchResult(second).DeviceSearchInfo.BluetoothName);

            // The first headset connects as it pairs, and is a wireless device behind the dongle.
            ProgramModel.Send("RequestPairAddressMessageBag", new RequestPairAddressMessageBag { BleDongleSerialNumber = "BTD0000001", TargetBluetoothAddress = first });
            // A device-model bag whose serial number is the headset's address and that shows a
            // Bluetooth connection means pairing also connected it. Its name and version come from
            // the values given in Headset.
            var headset = this.WaitForModel(first, m => m.IsBluetoothConnected);
            Assert.Equal("Fenlario 75e Headset", headset.AudioName);
            Assert.Equal("2.5.7", headset.FirmwareVersion);
            var paired = this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000001")?.PairingList.Count == 1);
            // Pairing ends the search, and the single pairing list entry reports the connection.
            Assert.False(Dongle(paired, "BTD0000001").IsSearching);
            Assert.Equal(BluetoothConnectionState.Connected, Dongle(paired, "BTD0000001").PairingList[0].ConnectionInfo.ConnectionState);

            // The dongle keeps one connection: the second stays disconnected and is remembered.
            ProgramModel.Send("RequestPairAddressMessageBag", new RequestPairAddressMessageBag { BleDongleSerialNumber = "BTD0000001", TargetBluetoothAddress = second });
            // The cache is polled until the second headset is stored there; GetCachedDevice
            // returns null before that.
            this.WaitUntil(() => ProgramModel.CachedDevices.GetCachedDevice(second) != null);
            var cached = ProgramModel.CachedDevices.GetCachedDevice(second);
            Assert.Equal("Fenlario 75e", cached.ProductName);
            // Product name and sub type match the name and state the simulated headset was given.
            Assert.Equal(0x3e, cached.SubType);
            // Only the connected first headset is a wireless device.
            Assert.Equal(new[] { first }, this.Wireless());

            // A new search tells the paired ones apart.
            ProgramModel.Send("RequestStartSearchMessageBag", new RequestStartSearchMessageBag { BleDongleSerialNumber = "BTD0000001" });
            // All recorded search results are scanned, including those of the earlier search, so
            // the wait needs one that lists the second address as paired.
            this.WaitUntil(() => this.recorder.All<BluetoothDeviceScannerDeviceSearchResultMessageBag>("BluetoothDeviceScannerDeviceSearchResultMessageBag").Any(r => r.DeviceSearchInfo.BluetoothAddress == second && r.IsPaired));
        }

        [Fact]
        public void Connecting_moves_the_dongle_to_another_headset_and_disconnecting_and_deleting_drop_it()
        {
            this.PlugDongle(BleDongle, "BTD0000002");
            string first = this.Headset("50C2ED000021").SerialNumber, second = this.Headset("50C2ED000022").SerialNumber;
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000002") != null);
            ProgramModel.Send("RequestPairAddressMessageBag", new RequestPairAddressMessageBag { BleDongleSerialNumber = "BTD0000002", TargetBluetoothAddress = first });
            this.WaitForModel(first, m => m.IsBluetoothConnected);
            // Both headsets are paired first; the wait on a pairing list of two confirms the
            // second pairing is stored.
            ProgramModel.Send("RequestPairAddressMessageBag", new RequestPairAddressMessageBag { BleDongleSerialNumber = "BTD0000002", TargetBluetoothAddress = second });
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000002")?.PairingList.Count == 2);

            // The dongle that pairs the address is found, and its connected headset makes way.
            ProgramModel.Send("RequestConnectAddressMessageBag", new RequestConnectAddressMessageBag { TargetBluetoothAddress = second });
            // Connecting names only the address. The wireless list must become exactly the second
            // headset, so the first one's connection is gone.
            this.WaitUntil(() => this.Wireless().SequenceEqual(new[] { second }));

            ProgramModel.Send("RequestDisconnectAddressMessageBag", new RequestDisconnectAddressMessageBag { TargetBluetoothAddress = second });
            // Disconnecting the connected headset leaves no wireless device of this test.
            this.WaitUntil(() => !this.Wireless().Any());

            ProgramModel.Send("RequestDeletePairingListRecordMessageBag", new RequestDeletePairingListRecordMessageBag { BleDongleSerialNumber = "BTD0000002", TargetDeviceSerialNumber = first });
            // The pairing list must hold just the second address, so deleting by the first's
            // serial number removed the matching record.
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000002")?.PairingList.Select(p => p.BluetoothAddress).SequenceEqual(new[] { second }) == true);
            // None of the requests above reported an end-user error.
            Assert.Empty(this.recorder.All<ReportEndUserErrorMessageBag>("ReportEndUserErrorMessageBag"));
        }

        [Fact]
        public void Clearing_the_pairing_list_drops_the_headset_and_auto_pairing_toggles_until_a_reset()
        {
            this.PlugDongle(BleDongle, "BTD0000003");
            string headset = this.Headset("50C2ED000031").SerialNumber;
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000003") != null);
            ProgramModel.Send("RequestPairAddressMessageBag", new RequestPairAddressMessageBag { BleDongleSerialNumber = "BTD0000003", TargetBluetoothAddress = headset });
            this.WaitForModel(headset, m => m.IsBluetoothConnected);

            // The request carries no value; with auto pairing on after plugging, the model turns
            // it off.
            ProgramModel.Send("RequestSetAutoPairingMessageBag", new RequestSetAutoPairingMessageBag { SerialNumber = "BTD0000003" });
            this.WaitForModel("BTD0000003", m => !m.AutoPairing);

            ProgramModel.Send("RequestClearParingListMessageBag", new RequestClearParingListMessageBag { SerialNumber = "BTD0000003" });
            this.WaitUntil(() => !this.Wireless().Any());
            // Clearing the pairing list disconnects the headset, and the auto pairing that was
            // turned off stays off.
            this.recorder.WaitFor<UpdateBleDongleInfoMessageBag>(DongleInfo, bag => Dongle(bag, "BTD0000003")?.PairingList.Count == 0 && !Dongle(bag, "BTD0000003").AutoPairing);

            ProgramModel.Send("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag { SerialNumber = "BTD0000003" });
            // A settings reset turns auto pairing on again.
            this.WaitForModel("BTD0000003", m => m.AutoPairing);
        }

        [Fact]
        public void A_classic_adapter_pairs_in_pairing_mode_and_reconnects_and_a_device_without_the_feature_reports_the_error()
        {
            this.PlugDongle(ClassicAdapter, "BTA0000004");
            string headset = this.Headset("50C2ED000041").SerialNumber;
            // The adapter is published as an enabler that is not a BLE enabler and has no child
            // connected yet.
            var adapter = this.WaitForModel("BTA0000004", m => m.IsEnabler);
            Assert.False(adapter.IsBleEnabler);
            Assert.False(adapter.IsChildConnected);

            // Pairing mode is requested by the adapter's model Id, not a serial number; the
            // in-range headset connects and the adapter then reports a connected child.
            ProgramModel.Send("RequestEnterPairingModeMessageBag", new RequestEnterPairingModeMessageBag { Id = adapter.Id });
            this.WaitForModel(headset, m => m.IsBluetoothConnected);
            this.WaitForModel("BTA0000004", m => m.IsChildConnected);

            ProgramModel.Send("RequestBluetoothDisconnectMessageBag", new RequestBluetoothDisconnectMessageBag { Id = adapter.Id });
            this.WaitUntil(() => !this.Wireless().Any());
            // Disconnect and connect by adapter Id drop and restore the same headset.
            ProgramModel.Send("RequestBluetoothConnectMessageBag", new RequestBluetoothConnectMessageBag { Id = adapter.Id });
            this.WaitUntil(() => this.Wireless().SequenceEqual(new[] { headset }));

            // A plugged handset with the fixture's values lacks the Bluetooth search feature, so
            // the same request on it yields an error bag carrying its Id.
            this.Plug(0x101B, "BTH0000004", HandsetValues());
            var handset = this.WaitForModel("BTH0000004", m => m.IsUsbConnected);
            ProgramModel.Send("RequestEnterPairingModeMessageBag", new RequestEnterPairingModeMessageBag { Id = handset.Id });
            Assert.Equal("Unable to search for Bluetooth devices", this.recorder.WaitFor<ReportEndUserErrorMessageBag>("ReportEndUserErrorMessageBag", e => e.Id == handset.Id).Error.Title);
        }

        #region Helpers

        private static BleDongleDataModel Dongle(UpdateBleDongleInfoMessageBag bag, string serialNumber)
        {
            // Returns null when the bag lists no dongle with this serial number, so callers use ?.
            // and compare with true or a count.
            return bag.BleDongles.FirstOrDefault(d => d.SerialNumber == serialNumber);
        }

        private void PlugDongle(int productId, string serialNumber)
        {
            // The vendor id, product name and firmware version here are what the first test reads
            // back from the dongle info.
            SimulatedDevices.Plug(this.DevicePath(productId), 0x0B0E, productId, "Simulated dongle", "1.0.0", serialNumber);
        }

        /// <summary>
        /// An Evolve 75e in range (not plugged in), answering at the dongle's GN protocol address.
        /// </summary>
        private SimulatedDevice Headset(string bluetoothAddress)
        {
            // Not plugged here: the device is only attached to the simulation and added to
            // BluetoothRange, and its serial number is the Bluetooth address the tests pair with.
            var simulation = new Evolve75eSimulation(4);
            simulation.Values[0x01] = Encoding.ASCII.GetBytes("Fenlario 75e Headset");
            simulation.Values[0x03] = new byte[] { 2, 5, 7 };
            simulation.Values[0x10] = new byte[] { 1 };
            simulation.Values[0x13] = new byte[] { 2 };
            var device = simulation.Attach(new SimulatedDevice { DevicePath = "bluetooth#" + bluetoothAddress, VendorId = 0x0B0E, ProductName = "Fenlario 75e", SerialNumber = bluetoothAddress });
            device.States["MajorType"] = 0x1;
            // This sub type is the value the first test reads from the cached device.
            device.States["SubType"] = 0x3e;
            this.headsets.Add(device);
            BluetoothRange.Add(device);
            return device;
        }

        private BluetoothDeviceScannerDeviceSearchResultMessageBag SearchResult(string bluetoothAddress)
        {
            // Matches any recorded search result for the address, from this or an earlier search.
            return this.recorder.WaitFor<BluetoothDeviceScannerDeviceSearchResultMessageBag>("BluetoothDeviceScannerDeviceSearchResultMessageBag", r => r.DeviceSearchInfo.BluetoothAddress == bluetoothAddress);
        }

        private DeviceDataModel WaitForModel(string serialNumber, Func<DeviceDataModel, bool> condition)
        {
            // Only bags for this serial number are tested with condition, so the condition sees
            // that device's model.
            return this.recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>(DeviceModel, bag => bag.DeviceDataModel.SerialNumber == serialNumber && condition(bag.DeviceDataModel)).DeviceDataModel;
        }

        /// <summary>
        /// The serial numbers of this test's wireless devices, read on the work queue that owns the
        /// list.
        /// </summary>
        private IList<string> Wireless()
        {
            // A snapshot of this test's addresses, taken on the test thread; the queued work reads
            // only the snapshot.
            var addresses = this.headsets.Select(h => h.SerialNumber).ToList();
            IList<string> serialNumbers = null;
            using (var done = new ManualResetEventSlim())
            {
                this.model.WorkQueue.AddWork(() =>
                {
                    // Keeps plugins whose serial number is one of this test's addresses, ignoring
                    // devices from other tests on the shared model.
                    serialNumbers = this.model.DevicePluginService.WirelessDevicePlugins.Select(p => p.SerialNumber).Where(addresses.Contains).ToList();
                    done.Set();
                });
                // Fails the test if the work queue has not run the read within 15 seconds.
                Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
            }

            return serialNumbers;
        }

        private void WaitUntil(Func<bool> condition)
        {
            // The condition is checked before each 20 ms sleep, so a condition that is already
            // true returns at once.
            var deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Because the class lists IDisposable again, the interface maps to this method rather than
        /// the hidden base one, so xUnit's disposal runs it. The recorder is disposed first; then
        /// each headset leaves range and its path is unplugged before the fixture's own Dispose
        /// runs.
        /// </summary>
        public new void Dispose()
        {
            this.recorder.Dispose();
            foreach (var headset in this.headsets)
            {
                BluetoothRange.Remove(headset);
                SimulatedDevices.Unplug(headset.DevicePath);
            }

            base.Dispose();
        }

        #endregion
    }
}
