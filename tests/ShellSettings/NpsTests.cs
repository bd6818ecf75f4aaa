/*
 * Drives the product-rating flow two ways. In the first way, a plugged handset and rating messages
 * travel the shared program model's bus and end in the device cache and general settings. In the
 * second way, the nested Prompt helper builds a private NpsService, bus and work queue, and the
 * tests arm, fire and answer the rating prompt by hand. Prompt reaches into NpsService by
 * reflection: a non-null private timer field means the prompt is armed, and invoking the private
 * callback stands in for the timer elapsing. The service's work runs on its queue, so each step
 * that changes devices or settings drains before asserting. The last test builds a DomainService
 * the same private way to check that the registration form is offered only once.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Shell.Application.ViewModel;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.NpsService;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellSettings
{
    /// <summary>
    /// Rating the product from the Feedback page through the program's NpsService, and the rating
    /// prompt and the registration prompt over a Configuration of the test's own.
    /// </summary>
    public class NpsTests : DevicePluginFixture
    {
        [Fact]
        public void TheFeedbackPageGetsTheDeviceAndApplicationRowsAndRatingMarksThem()
        {
            var model = ProgramModel.Model;
            using (var recorder = new BagRecorder())
            {
                // Product id 0x101B with the fixture's handset values; the row checked below
                // expects that id back as the text "101B".
                this.Plug(0x101B, "NPS0000001", HandsetValues());
                // Waits until the program has built the device's data model, since asking for
                // product info earlier could return a list without this serial.
                recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == "NPS0000001");

                ProgramModel.Send("RequestNpsProductInfoMessageBag", new RequestNpsProductInfoMessageBag());
                // The recorder keeps every bag, so the predicate picks the first update that
                // already lists this serial rather than any earlier one.
                var info = recorder.WaitFor<UpdateNpsProductInfoMessageBag>("UpdateNpsProductInfoMessageBag", b => b.NpsDeviceInfo.Any(d => d.Esn == "NPS0000001"));
                var row = info.NpsDeviceInfo.Single(d => d.Esn == "NPS0000001");
                // Vendor and product ids come back as four-digit uppercase hex text, e.g. 0x101B
                // as "101B".
                Assert.Equal(new[] { "0B0E", "101B", "1.0.0", "SKU-1" }, new[] { row.VendorId, row.ProductId, row.DirectVersion, row.SkuId });
                Assert.False(row.IsRated);
                Assert.Equal(model.Configuration.ProductName, info.NpsDirectInfo.ProductName);

                // Rating a device must both republish the product info with IsRated and write
                // IsNpsRated to that serial's device cache entry.
                ProgramModel.Send("DeviceNpsRatedMessageBag", new DeviceNpsRatedMessageBag { SerialNumber = "NPS0000001" });
                // The predicate demands IsRated, so the unrated update already recorded above
                // cannot satisfy this wait.
                recorder.WaitFor<UpdateNpsProductInfoMessageBag>("UpdateNpsProductInfoMessageBag", b => b.NpsDeviceInfo.Any(d => d.Esn == "NPS0000001" && d.IsRated));
                Assert.True(ProgramModel.CachedDevices.GetCachedDevice("NPS0000001").IsNpsRated);

                // Rating the application carries no serial; it lands in the general setting
                // IsDirectNpsRated, stored as the text of a bool.
                ProgramModel.Send("DirectNpsRatedMessageBag", new DirectNpsRatedMessageBag());
                recorder.WaitFor<UpdateNpsProductInfoMessageBag>("UpdateNpsProductInfoMessageBag", b => b.NpsDirectInfo.IsRated);
                Assert.Equal("True", ProgramModel.GeneralSettings.GetGeneralSetting("IsDirectNpsRated").Value);
            }
        }

        [Fact]
        public void ThePromptIsArmedAfterTwoWeeksOfUseShownOnTheDashboardWhenItsTimerFiresAndItsAnswerIsStored()
        {
            // The stored answer timestamp is 20 days old, so the age of the last answer does not
            // hold the prompt back here.
            var prompt = new Prompt(daysSinceLastAnswer: 20);
            try
            {
                // Built where no synchronization context is current (not xunit's, which would wait
                // for the view model's never-completed AsyncOperation), so its posts run on the pool.
                var dashboard = Task.Run(() => new DashboardViewModel(null, prompt.Bus)).Result;
                // First seen 30 days ago and connected now, the device counts as 30 days of use,
                // past the two weeks the test's name asks for.
                prompt.Devices.Add(prompt.DeviceUsedFor(30, "NPS0000002"));
                // The service handles DevicePluginAdded on its work queue; Drain waits for that
                // work before the bus and the timer field are read.
                prompt.Queue.Drain();
                Assert.Contains(prompt.Bus.All<UpdateNpsProductInfoMessageBag>("UpdateNpsProductInfoMessageBag"), b => b.NpsDeviceInfo.Any(d => d.Esn == "NPS0000002"));
                Assert.True(prompt.Armed);

                // Stands in for the elapsed timer; showing the prompt also drops the timer, so
                // Armed turns false.
                prompt.TimerFires();
                prompt.Bus.WaitFor<ShowNpsDashboardMessageBag>("ShowNpsDashboardMessageBag");
                Assert.False(prompt.Armed);
                // The view model sets ShowNpsNotification from a post that runs on the thread
                // pool, so the test polls for up to ten seconds instead of asserting at once.
                for (var deadline = DateTime.UtcNow.AddSeconds(10); !dashboard.ShowNpsNotification; Thread.Sleep(20))
                {
                    Assert.True(DateTime.UtcNow < deadline, "the dashboard did not show the prompt");
                }

                // Remind me later hides the notification synchronously, then sends
                // NpsDashboardMessageBag for the service to record on its queue.
                dashboard.NpsRemindMeLaterCmd.Execute(null);
                Assert.False(dashboard.ShowNpsNotification);
                prompt.Bus.WaitFor<NpsDashboardMessageBag>("NpsDashboardMessageBag");
                // OwnBus records a message only after delivering it, so the service's queued write
                // is already ahead of this Drain's marker.
                prompt.Queue.Drain();
                Assert.Equal("RemindMeLater", prompt.Store.GetGeneralSetting("NpsDashboardAction").Value);
                // The stored timestamp must lie within a minute of now, so it was written by this
                // answer and is not the 20-day-old seed.
                Assert.True(DateTime.Now - DateTime.Parse(prompt.Store.GetGeneralSetting("NpsDashboardActionTimestamp").Value) < TimeSpan.FromMinutes(1));

                // Reminded a moment ago: not again before a week has passed.
                prompt.Devices.Update(prompt.Devices.DevicePlugins[0]);
                prompt.Queue.Drain();
                Assert.False(prompt.Armed);
            }
            finally
            {
                // Stops the private queue's worker whatever the outcome, so it does not outlive
                // the test.
                prompt.Queue.Stop();
            }
        }

        [Fact]
        public void ThePromptWaitsForTwoWeeksOfUseAndAWeekAfterRemindMeLaterAndNotAfterAnAnswer()
        {
            var prompt = new Prompt(daysSinceLastAnswer: 20);
            try
            {
                // Ten days of use is short of two weeks, so the service does not arm.
                prompt.Devices.Add(prompt.DeviceUsedFor(10, "NPS0000003"));
                prompt.Queue.Drain();
                Assert.False(prompt.Armed);

                var settings = prompt.Configuration.GeneralSettings;
                settings.NpsDashboardAction = NpsDashboardAction.RemindMeLater.ToString();
                // A RemindMeLater eight days old replaces the seeded timestamp; eight days is past
                // the week the reminder waits.
                settings.NpsDashboardActionTimestamp = DateTime.Now.AddDays(-8);
                // Saved through Configuration into the same store the service reads when the next
                // device arrives.
                prompt.Configuration.SaveGeneralSettings(settings);
                // Fifteen days of use with the reminder expired: this device arms the prompt.
                prompt.Devices.Add(prompt.DeviceUsedFor(15, "NPS0000004"));
                prompt.Queue.Drain();
                Assert.True(prompt.Armed);

                // Answered before the timer fires: the prompt is not shown, nor armed again.
                prompt.Bus.NotifyColleagues("NpsDashboardMessageBag", new NpsDashboardMessageBag { Action = NpsDashboardAction.No });
                prompt.Queue.Drain();
                Assert.Equal("No", prompt.Store.GetGeneralSetting("NpsDashboardAction").Value);
                // Firing the callback after an answer must neither show the prompt nor rearm it;
                // the last assert checks that no show message was ever sent.
                prompt.TimerFires();
                Assert.False(prompt.Armed);
                // Index 1 is the 15-day device, the one whose arrival armed the prompt before the
                // answer.
                prompt.Devices.Update(prompt.Devices.DevicePlugins[1]);
                prompt.Queue.Drain();
                Assert.False(prompt.Armed);
                Assert.Empty(prompt.Bus.All<ShowNpsDashboardMessageBag>("ShowNpsDashboardMessageBag"));
            }
            finally
            {
                prompt.Queue.Stop();
            }
        }

        [Fact]
        public void TheRegistrationPromptIsAnsweredOnceWhenEnabled()
        {
            // A private bus, queue and store, so the DomainService built here answers only this
            // test's requests and writes only its own settings.
            var bus = new OwnBus();
            var queue = new WorkQueue();
            var store = new InMemoryGeneralSettingsAccess();
            // The app setting turns the registration form on, and the empty store records no
            // earlier showing.
            var configuration = new Configuration(new AppSettings { ["EnableProductRegistrationForm"] = "True" }, store, new InMemoryCachedDeviceAccess());
            var errors = new ErrorReportingService(bus, configuration);
            var domain = new DomainService(queue, bus, new MergedDevices(), new SoftphoneIntegrationService(new MEFParts(AppDomain.CurrentDomain.BaseDirectory), queue, bus, null, errors, null, configuration), null, new CheckForUpdateService(queue, configuration, bus), configuration, new RecordingEnvironment(), errors);
            queue.Start();
            try
            {
                bus.NotifyColleagues("RequestShowProductRegistrationFormMessageBag", new RequestShowProductRegistrationFormMessageBag());
                bus.NotifyColleagues("RequestShowProductRegistrationFormMessageBag", new RequestShowProductRegistrationFormMessageBag());
                // Both requests are handled on the queue in order; Drain waits for both before the
                // answers are read.
                queue.Drain();

                // The first request offers the form and stores it as shown, so the second is
                // answered false.
                Assert.Equal(new[] { true, false }, bus.All<UpdateShowProductRegistrationMessageBag>("UpdateShowProductRegistrationMessageBag").Select(b => b.ShowProductRegistrationForm));
                Assert.Equal("False", store.GetGeneralSetting("ShowProductRegistrationForm").Value);
                // The DomainService is not read after construction; KeepAlive keeps it from being
                // collected before the asserts have run.
                GC.KeepAlive(domain);
            }
            finally
            {
                queue.Stop();
            }
        }

        /// <summary>
        /// NpsService over a Configuration with the rating prompt enabled, whose last prompt answer
        /// is some days old, and the merged devices it follows, on a bus of the test's own.
        /// </summary>
        private class Prompt
        {
            public readonly OwnBus Bus = new OwnBus();
            public readonly WorkQueue Queue = new WorkQueue();
            public readonly InMemoryGeneralSettingsAccess Store = new InMemoryGeneralSettingsAccess();
            public readonly InMemoryCachedDeviceAccess Cache = new InMemoryCachedDeviceAccess();
            public readonly MergedDevices Devices = new MergedDevices();
            public readonly Configuration Configuration;
            public readonly NpsService Service;

            public Prompt(int daysSinceLastAnswer)
            {
                // Seeded before Configuration is built, as round-trip "o" text typed DateTime, so
                // the last answer reads as daysSinceLastAnswer days back.
                this.Store.Add(new GeneralSetting { Name = "NpsDashboardActionTimestamp", Type = "DateTime", Value = DateTime.Now.AddDays(-daysSinceLastAnswer).ToString("o") });
                // Only EnableNpsNotification is set; any other app setting reads as null.
                this.Configuration = new Configuration(new AppSettings { ["EnableNpsNotification"] = "True" }, this.Store, this.Cache);
                // The service is given Devices, whose Add and Update raise the events the tests
                // drive.
                this.Service = new NpsService(this.Queue, this.Bus, new ErrorReportingService(this.Bus, this.Configuration), this.Configuration, this.Devices);
                this.Queue.Start();
            }

            /// <summary>A cached, unrated device first seen some days before it was last connected.</summary>
            public DevicePluginAdapter DeviceUsedFor(int days, string serialNumber)
            {
                // Last connected now; with DateCreated set below, days of use is the gap between
                // the two, e.g. 15 for DeviceUsedFor(15).
                var device = new CachedDevice(serialNumber, "HANDSET 450") { LastDateConnected = DateTime.Now, LastDateUsbDisconnected = DateTime.Now };
                typeof(CachedDevice).GetProperty("DateCreated").SetValue(device, DateTime.Now.AddDays(-days));
                // The cache entry and the returned adapter share the serial and the Configuration,
                // so the service can find the cached dates for the adapter it is handed.
                this.Cache.Add(device);
                return new DevicePluginAdapter(serialNumber, "HANDSET 450", this.Configuration);
            }

            /// <summary>
            /// Reads NpsService's private timer field; non-null means the prompt is scheduled.
            /// </summary>
            public bool Armed => typeof(NpsService).GetField("npsPopUpTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this.Service) != null;

            /// <summary>The seven minutes have passed.</summary>
            public void TimerFires()
            {
                // Calls the private timer callback with a null state, as a timer would, then
                // drains so the work it queued has run.
                typeof(NpsService).GetMethod("OnTimerCallback", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(this.Service, new object[] { null });
                this.Queue.Drain();
            }
        }
    }
}
