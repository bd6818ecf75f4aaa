/*
 * Checks that DeviceSettingsTrackingService logs RI track tags only for settings whose applied
 * value differs from the device's baseline. Logged captures the lines RecordingTraceListener
 * receives while the action runs, counting under a lock because the list is shared. SetSetting
 * stages values per device id and ApplySettings writes the staged changes. Each test drives a
 * sequence of stage and apply calls and compares the lines.
 */
using System.Collections.Generic;
using System.Linq;
using Shell.Domain.Model.TrackingService;
using Shell.Technical_Services;
using Tests.Support;
using Xunit;

namespace Tests.Shell
{
    /// <summary>
    /// Same collection as the RI listener tests, so the shared logging recorders are not used in
    /// parallel.
    /// </summary>
    [Collection("Logging")]
    public class DeviceSettingsTrackingTests
    {
        private static List<string> Logged(System.Action action)
        {
            int before;
            lock (RecordingTraceListener.Messages)
            {
                before = RecordingTraceListener.Messages.Count;
            }

            action();
            lock (RecordingTraceListener.Messages)
            {
                return RecordingTraceListener.Messages.Skip(before).ToList();
            }
        }

        [Fact]
        public void AppliedChangesAreWrittenAsRiTagsOnceAndUnchangedValuesAreNot()
        {
            var logger = new LoggerWrapper();
            var tracking = new DeviceSettingsTrackingService(logger);
            var settings = new Dictionary<string, string> { { "Ringer", "On" }, { "Language", "English" } };
            tracking.AddDevice(new TrackingDevice(7, "Headset", settings, logger));

            var lines = Logged(() =>
            {
                // Ringer differs from its baseline and Language equals it. Name is not in the
                // settings yet and still counts, and device 8 was never added. The expected lines
                // are therefore Ringer and Name.
                tracking.SetSetting(7, "Ringer", "Off");
                tracking.SetSetting(7, "Language", "English");
                tracking.SetSetting(7, "Name", "N/A");
                tracking.SetSetting(8, "Ringer", "Off");
                tracking.ApplySettings(7);
                // Nothing is staged any more.
                tracking.ApplySettings(7);
                // Changed and changed back before applying: no change.
                tracking.SetSetting(7, "Ringer", "On");
                // The first apply made Off the baseline, so this final staged value matches it and
                // logs nothing.
                tracking.SetSetting(7, "Ringer", "Off");
                tracking.ApplySettings(7);
            });

            Assert.Equal(new[] { "[Track:Setting: Headset - Ringer.Off]", "[Track:Setting: Headset - Name.N/A]" }, lines);
        }

        [Fact]
        public void ARemovedDeviceIsNotTrackedAndAReAddedOneStartsFromItsNewSettings()
        {
            var logger = new LoggerWrapper();
            var tracking = new DeviceSettingsTrackingService(logger);
            tracking.AddDevice(new TrackingDevice(3, "Headset", new Dictionary<string, string> { { "Ringer", "On" } }, logger));

            var lines = Logged(() =>
            {
                tracking.SetSetting(3, "Ringer", "Off");
                // Re-adding id 3 makes Off its baseline, so the Off staged next is no change and
                // the apply logs nothing.
                tracking.AddDevice(new TrackingDevice(3, "Headset", new Dictionary<string, string> { { "Ringer", "Off" } }, logger));
                tracking.SetSetting(3, "Ringer", "Off");
                tracking.ApplySettings(3);
                // After removal the id is unknown, so later calls for it log nothing.
                tracking.RemoveDevice(3);
                tracking.SetSetting(3, "Ringer", "On");
                tracking.ApplySettings(3);
            });

            Assert.Empty(lines);
        }
    }
}
