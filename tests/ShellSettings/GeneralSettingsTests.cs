/*
 * Tests Configuration against in-memory stores and the shared program model. Building a
 * Configuration on an empty store writes 14 default rows taken from the app settings. Saving
 * writes the rows and raises ConfigurationChanged once. Building again on the same store reads the
 * changes back and drops rows that no longer fit. An Xpress deployment and a hidden program
 * override the effective values without rewriting stored rows, and CheckForUpdateService then
 * starts without a poll timer. The last test sends the Settings page's save message and checks
 * storage, the timer and a fresh read-back, then sends a restoring save so the shared model keeps
 * its state.
 */
using System;
using System.Linq;
using System.Reflection;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Synchronization;
using Tests.Support;
using Xunit;

namespace Tests.ShellSettings
{
    /// <summary>
    /// The general settings: the defaults a first start writes, a change from the Settings page
    /// through DomainService, stored and applied at once, and what a new start reads back.
    /// </summary>
    public class GeneralSettingsTests
    {
        /// <summary>
        /// Yields null when no row has that name, because of the null-conditional access.
        /// </summary>
        private static string Stored(IGeneralSettingsAccess store, string name) => store.GetGeneralSetting(name)?.Value;

        /// <summary>
        /// Reads the service's private poll timer by reflection; null means no periodic update
        /// check is scheduled. If the field is missing, GetField returns null and the call throws.
        /// </summary>
        private static object UpdateTimer(ICheckForUpdateService service) =>
            typeof(CheckForUpdateService).GetField("pollTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);

        [Fact]
        public void AFirstStartWritesTheDefaultsFromTheAppSettingsAndANewStartReadsChangesBack()
        {
            // Keys such as EnableNpsNotification and EnableProductRegistrationForm are left out on
            // purpose; their absence gives the NPS and registration defaults checked below.
            var appSettings = new AppSettings { ["Visible"] = "True", ["DefaultShowDashboard"] = "True", ["DefaultShowNotConnectedDevices"] = "False", ["DefaultEnablePresence"] = "True" };
            var store = new InMemoryGeneralSettingsAccess();

            var configuration = new Configuration(appSettings, store, new InMemoryCachedDeviceAccess());

            // A first start writes the full set of rows, 14 in all.
            Assert.Equal(14, store.GetAll().Length);
            Assert.Equal("True", Stored(store, "ShowMiniMenu"));
            Assert.Equal("False", Stored(store, "ShowNotConnectedDevicesInDashboard"));
            Assert.Equal("True", Stored(store, "Presence"));
            Assert.Equal("True", Stored(store, "AutoCheckForUpdates"));
            Assert.Equal("0.0.0.1", Stored(store, "IntroShownForVersion"));
            // Without EnableNpsNotification the rating prompt is answered "No" for the user, and
            // without EnableProductRegistrationForm the registration prompt is off.
            Assert.Equal("No", Stored(store, "NpsDashboardAction"));
            Assert.Equal("False", Stored(store, "ShowProductRegistrationForm"));
            Assert.True(configuration.GeneralSettings.ShowDashboard);

            var changed = 0;
            configuration.ConfigurationChanged += () => changed++;
            var settings = configuration.GeneralSettings;
            settings.AutoCheckForUpdates = false;
            settings.EnablePresence = false;
            settings.ShowNotConnectedDevicesInDashboard = true;
            // Three properties changed, yet one save raises exactly one ConfigurationChanged.
            configuration.SaveGeneralSettings(settings);
            Assert.Equal(1, changed);
            Assert.Equal("False", Stored(store, "AutoCheckForUpdates"));
            Assert.Equal("False", Stored(store, "Presence"));

            // An older version's row and a row whose type changed are dropped at the next start.
            store.Add(new GeneralSetting { Name = "ShowBalloon", Type = "Bool", Value = "True" });
            // Retypes the row object the store hands back. The next start is expected to replace
            // it with its default (False) and delete ShowBalloon, leaving the count at 14.
            store.GetGeneralSetting("ShowNotConnectedDevicesInDashboard").Type = "String";

            var next = new Configuration(appSettings, store, new InMemoryCachedDeviceAccess()).GeneralSettings;
            Assert.False(next.AutoCheckForUpdates);
            Assert.False(next.EnablePresence);
            Assert.True(next.ShowDashboard);
            Assert.False(next.ShowNotConnectedDevicesInDashboard);
            Assert.Null(store.GetGeneralSetting("ShowBalloon"));
            Assert.Equal(14, store.GetAll().Length);

            // A two-part version stored by an older program reads back as it is.
            store.GetGeneralSetting("IntroShownForVersion").Value = "2.5";
            // "2.5" parses with Build and Revision left at -1, so it equals new Version(2, 5) but
            // would not equal new Version(2, 5, 0, 0).
            Assert.Equal(new Version(2, 5), new Configuration(appSettings, store, new InMemoryCachedDeviceAccess()).GeneralSettings.IntroShownForVersion);
        }

        [Fact]
        public void AnXpressDeploymentChecksNoUpdatesAndAHiddenProgramShowsNoDashboardWhateverIsStored()
        {
            var store = new InMemoryGeneralSettingsAccess();
            // Seeds the store with ordinary defaults, including AutoCheckForUpdates and
            // ShowMiniMenu set to "True".
            new Configuration(new AppSettings { ["DefaultShowDashboard"] = "True" }, store, new InMemoryCachedDeviceAccess());

            // No "Visible" key is given here, which is why ShowDashboard reads false below even
            // though the default asks for true.
            var configuration = new Configuration(new AppSettings { ["XpressDeployed"] = "True", ["DefaultShowDashboard"] = "True" }, store, new InMemoryCachedDeviceAccess());

            Assert.False(configuration.GeneralSettings.AutoCheckForUpdates);
            Assert.False(configuration.GeneralSettings.ShowDashboard);
            // The stored rows keep their values; the Xpress and hidden overrides apply only to
            // what GeneralSettings returns.
            Assert.Equal("True", Stored(store, "AutoCheckForUpdates"));
            Assert.Equal("True", Stored(store, "ShowMiniMenu"));
            var updates = new CheckForUpdateService(new WorkQueue(), configuration, new OwnBus());
            // With update checks off in the effective settings, Start leaves the poll timer null.
            updates.Start();
            Assert.Null(UpdateTimer(updates));
        }

        [Fact]
        public void RequestConfigurationSaveMessageBagStoresTheSettingsAndAppliesThemAtOnce()
        {
            // The shared model must start with update checks on and a timer running, so that
            // turning them off visibly removes the timer.
            var model = ProgramModel.Model;
            var before = model.Configuration.GeneralSettings;
            Assert.True(before.AutoCheckForUpdates);
            Assert.NotNull(UpdateTimer(model.CheckForUpdateService));
            using (var recorder = new BagRecorder())
            {
                try
                {
                    // The Settings page turns update notifications off and presence on; the main page
                    // marks the introduction shown for this version.
                    ProgramModel.Send("RequestConfigurationSaveMessageBag", new RequestConfigurationSaveMessageBag
                    {
                        ShowDashboard = before.ShowDashboard,
                        ShowNotConnectedDevicesInDashboard = !before.ShowNotConnectedDevicesInDashboard,
                        AutoCheckForUpdates = false,
                        EnablePresence = true,
                        IntroShownForVersion = model.Configuration.ProductVersion,
                    });

                    // Waits for the model's update broadcast carrying the new values; by then the
                    // timer has already been dropped and the rows stored.
                    recorder.WaitFor<UpdateConfigurationMessageBag>("UpdateConfigurationMessageBag", b => !b.AutoCheckForUpdates && b.EnablePresence);
                    Assert.Null(UpdateTimer(model.CheckForUpdateService));
                    Assert.Equal("False", Stored(ProgramModel.GeneralSettings, "AutoCheckForUpdates"));
                    Assert.Equal("True", Stored(ProgramModel.GeneralSettings, "Presence"));
                    Assert.Equal((!before.ShowNotConnectedDevicesInDashboard).ToString(), Stored(ProgramModel.GeneralSettings, "ShowNotConnectedDevicesInDashboard"));

                    // A new Configuration over the same general-settings store proves the values
                    // were persisted, not only held in memory.
                    var readBack = new Configuration(new ConfigurationManagerAccess(), ProgramModel.GeneralSettings, new InMemoryCachedDeviceAccess()).GeneralSettings;
                    Assert.False(readBack.AutoCheckForUpdates);
                    Assert.True(readBack.EnablePresence);
                    Assert.Equal(model.Configuration.ProductVersion, readBack.IntroShownForVersion);
                }
                finally
                {
                    // The Settings page sends no introduction version: the stored one stays.
                    ProgramModel.Send("RequestConfigurationSaveMessageBag", new RequestConfigurationSaveMessageBag
                    {
                        ShowDashboard = before.ShowDashboard,
                        ShowNotConnectedDevicesInDashboard = before.ShowNotConnectedDevicesInDashboard,
                        AutoCheckForUpdates = true,
                        EnablePresence = before.EnablePresence,
                    });
                }

                // The restoring save left out IntroShownForVersion, yet the broadcast still
                // carries the product version, and the timer is back.
                recorder.WaitFor<UpdateConfigurationMessageBag>("UpdateConfigurationMessageBag", b => b.AutoCheckForUpdates && b.IntroShownForVersion == model.Configuration.ProductVersion);
                Assert.NotNull(UpdateTimer(model.CheckForUpdateService));
                Assert.Equal(model.Configuration.ProductVersion.ToString(), Stored(ProgramModel.GeneralSettings, "IntroShownForVersion"));
            }
        }
    }
}
