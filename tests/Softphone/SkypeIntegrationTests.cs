using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenlarioHidDevice;
using FenlarioTelephonyApi;
using Microsoft.Win32;
using SkypeApiStandIn;
using SoftphoneAddRemoveExFeatureInterface;
using SoftphoneIntegrationPartInterface;
using UsbDeviceInfo;
using Xunit;

namespace Tests.Softphone
{
    /// <summary>
    /// The Skype integration part as the program loads it through MEF, with its hidden window on
    /// its own thread, attached to the Skype client's stand-in and given a simulated headset.
    /// </summary>
    internal sealed class SkypeSession : IDisposable
    {
        public const string HeadsetName = "Fenlario Headset T1";
        /// <summary>
        /// Counted across the process, so each session's device path and instance id end in a new
        /// number.
        /// </summary>
        private static int sessions;

        public SkypeSession(bool addHeadset = true)
        {
            // IsSoftphoneInstalled depends on this value, as
            // SkypeIsInstalledOnlyWhenARegistryValueNamesIt shows, so it is written before the
            // part is built.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Skype\Phone", "SkypePath", @"C:\Program Files\Skype\Phone\Skype.exe");
            // For example, the third session's path ends in "col03#telephony".
            string path = @"\\?\hid#vid_0b0e&pid_a0f1&mi_03&col0" + Interlocked.Increment(ref sessions) + "#telephony";
            this.Device = SimulatedDevices.Plug(path, 0x0B0E, 0xA0F1, HeadsetName, "1.2.3", "00112233");
            this.Headset = TelephonyStates.Of(this.Device);
            // Matches the simulated device's ids, name, version and serial; DeviceAdded and
            // DeviceRemoved receive this object.
            this.DeviceInfo = new UsbHidDeviceInfo(0x0B0E, 0xA0F1, HeadsetName, new Version(1, 2, 3), "00112233", @"USB\VID_0B0E&PID_A0F1\" + sessions);
            // Its one top-level collection points at the simulated device's path, on the HID
            // telephony usage page.
            this.DeviceInfo.TopLevelCollections.Add(new UsbHidDeviceInterfaceInfo { DevicePath = path, MainUsagePage = 0x0B, VendorId = 0x0B0E, ProductId = 0xA0F1 });

            // Both audio device names contain HeadsetName, which is what the part must recognise
            // for AudioInputDevice to become HeadsetName.
            this.Client = new SkypeClient("Headset Microphone (" + HeadsetName + ")", "Headset Earphone (" + HeadsetName + ")");
            // The catalog holds only the integration's assembly, and GetExportedValue throws
            // unless it exports exactly one ISoftphoneIntegrationPart.
            var container = new CompositionContainer(new AssemblyCatalog(typeof(SkypeIntegration.SkypeIntegration).Assembly));
            this.Part = container.GetExportedValue<ISoftphoneIntegrationPart>();
            // The list is locked here and by readers because the event may be raised off the test
            // thread.
            this.Part.PropertyChanged += (sender, e) => { lock (this.Changes) this.Changes.Add(e.PropertyName); };
            // Presence starts off, so a busy headset leaves Skype's status alone until a test
            // enables it.
            this.Part.SetPresenceEnabled = false;
            this.Part.Start();
            Wait(() => this.Part.CurrentIntegrationState.Connected, "connected");
            if (addHeadset)
            {
                ((ISoftphoneAddRemoveExFeatureInterface)this.Part).DeviceAdded(this.DeviceInfo);
                // Without the headset added, CallControlDevice would not be expected to become
                // HeadsetName.
                Wait(() => this.Part.CallControlDevice == HeadsetName, "call control device");
            }
        }

        public SimulatedDevice Device { get; }
        public TelephonyStates Headset { get; }
        public UsbHidDeviceInfo DeviceInfo { get; }
        public SkypeClient Client { get; }
        public ISoftphoneIntegrationPart Part { get; }
        /// <summary>
        /// Property names in the order PropertyChanged raised them, duplicates kept.
        /// </summary>
        public List<string> Changes { get; } = new List<string>();

        public static void Wait(Func<bool> condition, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            // Evaluating once more after the loop lets a condition that turns true right at the
            // deadline still pass.
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        public void WaitForCommand(string command)
        {
            Wait(() => this.Client.Commands.Contains(command), command);
        }

        public void Dispose()
        {
            // The part is stopped first, while its client and device are still present.
            this.Part.Stop();
            this.Client.Dispose();
            SimulatedDevices.Unplug(this.Device.DevicePath);
        }
    }

    /// <summary>
    /// Tests in this named collection run together, and ShellLastOrderer, which finds no "Test
    /// collection for Tests.Shell" prefix in the collection's name, runs them before the program's
    /// tests.
    /// </summary>
    [Collection("Softphone")]
    public class SkypeIntegrationTests
    {
        [Fact]
        public void StartAttachesToSkypeAndTheNamedHeadsetBecomesItsCallControlDevice()
        {
            using (var session = new SkypeSession())
            {
                var part = session.Part;
                Assert.True(part.IsSoftphoneInstalled);
                Assert.True(part.IsStarted);
                Assert.Equal(new IntegrationState(true, string.Empty), part.CurrentIntegrationState);
                // All four commands must already have been sent; other commands may have been sent
                // as well.
                Assert.Subset(new HashSet<string>(session.Client.Commands), new HashSet<string> { "PROTOCOL 5", "GET AUDIO_IN", "GET AUDIO_OUT", "#INIT_COMPLETE GET SKYPEVERSION" });
                // This command can come after the part reports connected, so it is waited for.
                session.WaitForCommand("GET USERSTATUS");
                SkypeSession.Wait(() => part.AudioInputDevice == SkypeSession.HeadsetName, "audio device");
                // The superset comes first, so every change raised so far must be one of these
                // three names.
                lock (session.Changes)
                    Assert.Subset(new HashSet<string> { "CurrentIntegrationState", "CallControlDevice", "AudioInputDevice" }, new HashSet<string>(session.Changes));

                // Skype moves to another microphone: the headset is no longer its call control device.
                session.Client.AudioIn = "Built-in Microphone";
                // An empty name, not null, means no call control device.
                SkypeSession.Wait(() => part.CallControlDevice == "", "call control device reset");
                // Worded differently from the constructor's name, yet it still contains
                // HeadsetName, which is enough to make the headset Skype's device again.
                session.Client.AudioIn = "Microphone (" + SkypeSession.HeadsetName + ")";
                SkypeSession.Wait(() => part.CallControlDevice == SkypeSession.HeadsetName, "call control device again");

                // Unplugged, it is no longer Skype's device.
                ((ISoftphoneAddRemoveExFeatureInterface)part).DeviceRemoved(session.DeviceInfo);
                SkypeSession.Wait(() => part.CallControlDevice == "" && part.AudioInputDevice == "", "devices reset");
            }
        }

        [Fact]
        public void SkypeIsInstalledOnlyWhenARegistryValueNamesIt()
        {
            // A missing key is skipped by the null check, and false stops a missing value from
            // throwing.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Skype\Phone", true))
                key?.DeleteValue("SkypePath", false);
            // A new part is built for each check and never started, so each result reflects the
            // registry as it is at that point.
            Assert.False(new SkypeIntegration.SkypeIntegration().IsSoftphoneInstalled);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Skype\Phone", "SkypePath", @"C:\Skype.exe");
            Assert.True(new SkypeIntegration.SkypeIntegration().IsSoftphoneInstalled);
        }

        [Fact]
        public void AnIncomingCallRingsTheHeadsetWithTheCallersNameAndTheHookAnswersAndEndsIt()
        {
            using (var session = new SkypeSession())
            {
                var headset = session.Headset;
                // Call 42 has handle "alice.smith"; the headset must show the display name, "Alice
                // Smith".
                session.Client.IncomingCall(42, "alice.smith", "Alice Smith");
                SkypeSession.Wait(() => headset.Ringer && headset.CallerId == "Alice Smith", "ringing with caller id");
                // The ringing call locks the headset.
                Assert.True(headset.IsLocked);
                session.WaitForCommand("GET CALL 42 PARTNER_DISPNAME");

                headset.PressButton(ButtonId.OffHook, true);
                // Answering needs Skype to mark the call INPROGRESS, and the headset to go off
                // hook and stop ringing.
                SkypeSession.Wait(() => session.Client.CallStatus(42) == "INPROGRESS" && headset.OffHook && !headset.Ringer, "answered");
                session.WaitForCommand("SET CALL 42 STATUS INPROGRESS");

                // Mute on the headset goes to Skype and comes back to the headset's indicator.
                headset.PressButton(ButtonId.Mute, null);
                // Both flags are needed: the mute has to reach Skype and then come back to the
                // headset.
                SkypeSession.Wait(() => session.Client.Mute && headset.Muted, "muted");

                // Flash holds the call and resumes it.
                headset.PressButton(ButtonId.FlashRecall, null);
                SkypeSession.Wait(() => session.Client.CallStatus(42) == "LOCALHOLD" && headset.OnHold, "on hold");
                headset.PressButton(ButtonId.FlashRecall, null);
                SkypeSession.Wait(() => session.Client.CallStatus(42) == "INPROGRESS" && !headset.OnHold && headset.OffHook, "resumed");

                headset.PressButton(ButtonId.OffHook, false);
                // After the call ends, the client no longer knows it (null status), and the
                // headset is on hook, unlocked and unmuted.
                SkypeSession.Wait(() => session.Client.CallStatus(42) == null && !headset.OffHook && !headset.IsLocked && !headset.Muted, "ended");
                session.WaitForCommand("SET CALL 42 STATUS FINISHED");

                // A second call is rejected from the headset.
                session.Client.IncomingCall(43, "bob", "Bob");
                SkypeSession.Wait(() => headset.Ringer && headset.CallerId == "Bob", "second call ringing");
                headset.PressButton(ButtonId.Drop, null);
                // Drop while ringing rejects the call: Skype forgets it and the headset is
                // released.
                SkypeSession.Wait(() => session.Client.CallStatus(43) == null && !headset.Ringer && !headset.IsLocked, "rejected");
            }
        }

        [Fact]
        public void SpeedDialKeysAreDialledUpToThePlusAndRedialHoldsTheAnsweredCallFirst()
        {
            using (var session = new SkypeSession())
            {
                var headset = session.Headset;
                // The headset reports no call hold, so the hold before redial below comes from the
                // part itself.
                headset.CallOnHoldSupported = false;
                // Puts the part in focus, so its headset's buttons are acted on even while the
                // headset is unlocked.
                session.Part.SoftphoneInFocus = session.Part.Id;
                // Commands are matched by their ending because they can carry a prefix, as
                // "#INIT_COMPLETE GET SKYPEVERSION" does.
                Func<string, int> count = command => session.Client.Commands.Count(sent => sent.EndsWith(command));

                // Keys typed on hook are dialled when the headset goes off hook, up to the first '+'.
                foreach (var key in new[] { ButtonId.PhoneKey4, ButtonId.PhoneKeyPlus, ButtonId.PhoneKey5, ButtonId.PhoneKey6 })
                    headset.PressButton(key, false);
                headset.PressButton(ButtonId.OffHook, true);
                // Keys 4, +, 5, 6 give one command ending "CALL 4+": the digits after the plus are
                // dropped.
                SkypeSession.Wait(() => count("CALL 4+") == 1 && count("PARTNER_HANDLE") == 1, "speed dial");
                headset.PressButton(ButtonId.OffHook, false);
                // The dialled call is over once the headset is no longer locked.
                SkypeSession.Wait(() => !headset.IsLocked, "dialled call ended");

                // Redial during a call holds it first, also on a headset without call hold.
                session.Client.IncomingCall(42, "alice", "Alice");
                SkypeSession.Wait(() => headset.Ringer, "ringing");
                headset.PressButton(ButtonId.OffHook, true);
                SkypeSession.Wait(() => session.Client.CallStatus(42) == "INPROGRESS" && headset.OffHook && !headset.Ringer, "answered");
                headset.PressButton(ButtonId.Redial, null);
                // Redial puts call 42 on LOCALHOLD and dials "4+" again, so each count rises to
                // two.
                SkypeSession.Wait(() => session.Client.CallStatus(42) == "LOCALHOLD" && count("CALL 4+") == 2 && count("PARTNER_HANDLE") == 2, "redialled");

                headset.PressButton(ButtonId.OffHook, false);
                // Going on hook and then Drop ends both calls.
                headset.PressButton(ButtonId.Drop, null);
                SkypeSession.Wait(() => session.Client.CallStatus(42) == null && !headset.IsLocked, "calls ended");
            }
        }

        [Fact]
        public void ClosingTheHiddenWindowLeavesTheDriverRunningUntilStop()
        {
            // Not in a using block, because the session is disposed by hand after the window has
            // closed.
            var session = new SkypeSession();
            // The attached handle belongs to the part's hidden form in this process, and Close
            // must run on that form's own thread, hence Invoke.
            var form = (Form)Control.FromHandle(session.Client.AttachedWindow);
            form.Invoke(new Action(form.Close));

            int polls = session.Client.Commands.Count(command => command == "GET AUDIO_IN");
            // New audio polls after the close show that the part is still running.
            SkypeSession.Wait(() => session.Client.Commands.Count(command => command == "GET AUDIO_IN") > polls, "audio device polls");
            session.Dispose();
            // Dispose stops the part, which only then reports not started.
            Assert.False(session.Part.IsStarted);
        }

        [Fact]
        public void ButtonsOfAnUnlockedHeadsetOutOfFocusAreIgnored()
        {
            using (var session = new SkypeSession())
            {
                // The headset is unlocked and the part is not in focus, so this press is ignored.
                session.Headset.PressButton(ButtonId.OffHook, true);
                session.Part.SoftphoneInFocus = session.Part.Id;
                session.Headset.PressButton(ButtonId.OffHook, true);
                session.WaitForCommand("FOCUS");
                // Exactly one FOCUS command shows that the first press sent nothing.
                Assert.Single(session.Client.Commands, "FOCUS");
            }
        }

        [Fact]
        public void WithPresenceOnABusyHeadsetSetsDoNotDisturbAndSkypesDndLightsTheBusylight()
        {
            using (var session = new SkypeSession())
            {
                var headset = session.Headset;
                session.WaitForCommand("GET USERSTATUS");

                // Presence off: the busy headset leaves Skype's status alone.
                headset.ReportState(StateId.Ringer, true);
                // Nothing should change, so a fixed pause stands in for a wait.
                Thread.Sleep(300);
                Assert.Equal("ONLINE", session.Client.UserStatus);
                headset.ReportState(StateId.Ringer, false);

                session.Part.SetPresenceEnabled = true;
                headset.ReportState(StateId.Ringer, true);
                // With presence on, a ringing headset sets Skype to DND.
                SkypeSession.Wait(() => session.Client.UserStatus == "DND", "DND while busy");
                Thread.Sleep(1000); // the driver reads Skype's USERSTATUS DND reply
                headset.ReportState(StateId.Ringer, false);
                // When the headset is idle again, the status goes back to ONLINE.
                SkypeSession.Wait(() => session.Client.UserStatus == "ONLINE", "online when idle");

                session.Client.ChangeUserStatus("DND");
                SkypeSession.Wait(() => headset.Busylight, "busylight on");
                // A DND set in Skype lights the busylight without locking the headset.
                Assert.False(headset.IsLocked);
                session.Client.ChangeUserStatus("ONLINE");
                SkypeSession.Wait(() => !headset.Busylight, "busylight off");
            }
        }

        [Fact]
        public void StopReleasesTheHeadsetAndResetsTheDndItSet()
        {
            // Cleaned up by hand at the end, because the test stops the part itself.
            var session = new SkypeSession();
            session.Part.SetPresenceEnabled = true;
            session.WaitForCommand("GET USERSTATUS");
            session.Headset.ReportState(StateId.Ringer, true);
            SkypeSession.Wait(() => session.Client.UserStatus == "DND", "DND while busy");
            Thread.Sleep(1000); // the driver reads Skype's USERSTATUS DND reply

            session.Part.Stop();
            Assert.False(session.Part.IsStarted);
            // Stop resets the DND the part set, from a busy headset, back to ONLINE.
            SkypeSession.Wait(() => session.Client.UserStatus == "ONLINE", "presence reset");
            Assert.Equal("", session.Part.CallControlDevice);
            // A call that Skype rings now no longer reaches the headset.
            session.Client.IncomingCall(44, "carol", "Carol");
            // A fixed pause, as nothing should reach the headset.
            Thread.Sleep(300);
            Assert.False(session.Headset.Ringer || session.Headset.IsLocked);
            // Clears the ringer state reported earlier before the client is disposed and the
            // device unplugged.
            session.Headset.ReportState(StateId.Ringer, false);
            session.Client.Dispose();
            SimulatedDevices.Unplug(session.Device.DevicePath);
        }
    }
}
