/*
 * Checks the settings page's diagnostic report end to end through the shared program model. The
 * first test seeds its inputs: a file in the application-data folder, a per-user uninstall
 * registry entry and a plugged handset. It then sends the save request and waits behind it on the
 * work queue. Finally it unpacks the zip into a map from entry name to text and checks each entry.
 * The second test aims the report at a folder that does not exist and expects an error message bag
 * instead of a file. Registry and file changes are undone in finally blocks so runs do not leave
 * traces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Shell.Domain.DataTransferObjects;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellErrors
{
    /// <summary>
    /// The settings page's "Save diagnostic report" through DomainService as the program joins it.
    /// </summary>
    public class DiagnosticReportTests : DevicePluginFixture
    {
        /// <summary>
        /// The test writes a made-up program beneath this per-user key; InstalledSoftware.txt is
        /// then expected to list it as "&lt;DisplayName&gt; &lt;DisplayVersion&gt;".
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        [Fact]
        public void The_report_zip_holds_the_application_devices_softphones_and_system()
        {
            var model = ProgramModel.Model;
            RegisterPackScheme();
            // GUIDs in "N" format (32 hex digits, no dashes) make the zip path and program name
            // unique per run, so the finally block removes only this run's key and files.
            string zip = Path.Combine(Path.GetTempPath(), "ShellErrors-" + Guid.NewGuid().ToString("N") + ".zip");
            string program = "ShellErrors " + Guid.NewGuid().ToString("N");

            // The application-data folder holds the program's own files (its log, the database),
            // as the program creates it at start.
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\Fenlario\Direct\";
            Directory.CreateDirectory(appData);
            string userFile = appData + "ShellErrors-" + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(userFile, "user data");
            // Disposing the key at the end of the using block closes it before the report reads
            // the uninstall entries.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + @"\" + program))
            {
                key.SetValue("DisplayName", program);
                key.SetValue("DisplayVersion", "4.5.6");
            }

            // Cleanup runs even when an assertion fails; File.Delete does not throw for a file
            // that was never created, so a missing zip does not mask the real failure.
            try
            {
                using (var recorder = new BagRecorder())
                {
                    this.Plug(0x101B, "DR00000001", HandsetValues());
                    // Waits for the model of this serial that carries three settings groups, so
                    // the report is made only once the device's settings are in place for the
                    // "[Handset]" checks below.
                    recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == "DR00000001" && b.DeviceDataModel.SettingsGroup.Count == 3);
                }

                ProgramModel.Send("RequestSaveDiagnosticReportMessageBag", new RequestSaveDiagnosticReportMessageBag { FileName = zip });
                using (var done = new ManualResetEventSlim())
                {
                    // The report is made on the work queue; the next work runs after it.
                    model.WorkQueue.AddWork(done.Set);
                    // AddWork puts the marker behind the report work, so a set event means the
                    // report is done; the 20-second bound turns a stuck queue into a failure
                    // instead of a hang.
                    Assert.True(done.Wait(20000), "the report was not made");
                }

                var entries = ReadEntries(zip);
                Assert.Contains("Setting ShowDashboard: ", entries["RalmeVex.txt"]);
                Assert.Contains("RalmeVex, Version=", entries["RalmeVex.txt"]);

                // One device's block: its name, then its identity, diagnostics data and settings.
                var lines = Lines(entries["Devices.txt"]);
                // Cuts one device's block out of Devices.txt: from its serial line up to the next
                // "Serial number: " line, or to the end when no other device follows.
                int serial = Array.IndexOf(lines, "Serial number: DR00000001");
                int next = Array.FindIndex(lines, serial + 1, l => l.StartsWith("Serial number: "));
                string device = string.Join("\n", lines.Skip(serial).Take((next < 0 ? lines.Length : next) - serial));
                Assert.EndsWith("HANDSET 450", lines[serial - 2]);
                Assert.Equal("USB Product ID: 0x101B", lines[serial - 1]);
                Assert.Contains("Firmware version: 1.2.3", device);
                Assert.Contains("Plugin diagnostics data:\nHandset (GNP address 4) FW version: 2.0.1", device);
                Assert.Contains("USB processor error codes:", device);
                Assert.Contains("1: 0x000000FF", device);
                Assert.Contains("[Handset]", device);
                Assert.Contains("Tone setting = Bass", device);

                var softphones = model.SoftphoneIntegrationService.GetClonedIntegrationDataModels().ToList();
                // Each non-empty line is cut to its first two comma fields and compared in order
                // with the service's list. "Name, Id:abc, more" splits into "Name", " Id:abc", "
                // more", and rejoins as "Name, Id:abc".
                Assert.Equal(softphones.Select(s => s.SoftphoneName + ", Id:" + s.Id), Lines(entries["SoftphoneIntegrations.txt"]).Where(l => l != string.Empty).Select(l => string.Join(",", l.Split(',').Take(2))));

                Assert.Equal("user data", entries["AppData/" + Path.GetFileName(userFile)]);
                Assert.Contains("OS Version: ", entries["OsInformation.txt"]);
                Assert.Contains(program + " 4.5.6", Lines(entries["InstalledSoftware.txt"]));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(UninstallKey + @"\" + program);
                File.Delete(userFile);
                File.Delete(zip);
            }
        }

        [Fact]
        public void Saving_where_no_file_can_be_written_reports_the_error()
        {
            var model = ProgramModel.Model;
            // The GUID folder is never created, so writing report.zip inside it fails.
            string zip = Path.Combine(Path.GetTempPath(), "ShellErrors-" + Guid.NewGuid().ToString("N"), "report.zip");
            using (var recorder = new BagRecorder())
            {
                ProgramModel.Send("RequestSaveDiagnosticReportMessageBag", new RequestSaveDiagnosticReportMessageBag { FileName = zip });

                // The failure arrives as a message bag carrying the error, not as an exception
                // thrown to the test.
                var error = recorder.WaitFor<ReportDiagnosticReportErrorMessageBag>("ReportDiagnosticReportErrorMessageBag").Error;
                Assert.Equal("Unable to save diagnostic report", error.Title);
                Assert.IsType<DirectoryNotFoundException>(error.Exception);
                // No zip may be left at the target path after the failure.
                Assert.False(File.Exists(zip));
            }
        }

        /// <summary>
        /// Reads every entry fully while the archive is open, because the entry streams cannot be
        /// used after it is disposed; ToDictionary throws if two entries share a full name.
        /// </summary>
        private static Dictionary<string, string> ReadEntries(string zip)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                return archive.Entries.ToDictionary(e => e.FullName, e =>
                {
                    using (var reader = new StreamReader(e.Open()))
                    {
                        return reader.ReadToEnd();
                    }
                });
            }
        }

        /// <summary>
        /// Splitting with StringSplitOptions.None keeps empty lines, so indexes such as serial - 2
        /// still point at the right lines.
        /// </summary>
        private static string[] Lines(string text) => text.Split(new[] { System.Environment.NewLine }, StringSplitOptions.None);
    }
}
