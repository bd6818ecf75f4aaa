using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Synchronization;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.ShellSettings
{
    /// <summary>
    /// The appSettings of a test's own Configuration: a missing key reads as null, as in the
    /// program's configuration file.
    /// </summary>
    public class AppSettings : Dictionary<string, string>, IConfigurationManagerAccess
    {
        public string AppSettingsGet(string key) => this.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>
    /// A bus of a test's own: a second instance of the program's Mediator, so that services built
    /// over a test's own Configuration answer only this test. It keeps what was sent on it.
    /// </summary>
    public class OwnBus : IMediatorFacade
    {
        private readonly Mediator mediator = (Mediator)Activator.CreateInstance(typeof(Mediator), true);
        private readonly List<KeyValuePair<string, object>> sent = new List<KeyValuePair<string, object>>();

        public void Register(object view) => this.mediator.Register(view);

        public void Unregister(object view) => this.mediator.Unregister(view);

        /// <summary>
        /// Kept once delivered, so that what the receivers put on their work queue is there when
        /// a test sees the message.
        /// </summary>
        public void NotifyColleagues<T>(string key, T message)
        {
            this.mediator.NotifyColleagues(key, message);
            lock (this.sent)
            {
                this.sent.Add(new KeyValuePair<string, object>(key, message));
            }
        }

        public List<T> All<T>(string key)
        {
            lock (this.sent)
            {
                return this.sent.Where(s => s.Key == key).Select(s => (T)s.Value).ToList();
            }
        }

        public T WaitFor<T>(string key, Func<T, bool> condition = null)
        {
            for (var deadline = DateTime.UtcNow.AddSeconds(10); ; Thread.Sleep(20))
            {
                var found = this.All<T>(key).Where(b => condition == null || condition(b)).ToList();
                if (found.Count > 0)
                {
                    return found[0];
                }

                Assert.True(DateTime.UtcNow < deadline, "No " + key + " was sent");
            }
        }
    }

    /// <summary>
    /// The merged devices as the merge service hands them on: the program's adapters over the
    /// test's Configuration, and the merge service's events.
    /// </summary>
    public class MergedDevices : IDevicePluginMergeService
    {
        public IList<IDevicePluginAdapter> DevicePlugins { get; } = new List<IDevicePluginAdapter>();

        public event DevicePluginHandler VirginDevicePluginAdded;
        public event DevicePluginHandler DevicePluginAdded;
        public event DevicePluginHandler DevicePluginRemoved;
        public event DevicePluginHandler DevicePluginUpdated;

        public void Add(IDevicePluginAdapter adapter)
        {
            this.DevicePlugins.Add(adapter);
            this.DevicePluginAdded?.Invoke(adapter);
        }

        public void Update(IDevicePluginAdapter adapter) => this.DevicePluginUpdated?.Invoke(adapter);

        public void Initialize()
        {
        }

        public string GetFreeDeviceSerialNumber(string productName) => throw new NotSupportedException();
    }

    public static class Queues
    {
        /// <summary>Waits until the work queued so far has run.</summary>
        public static void Drain(this IWorkQueue queue)
        {
            using (var done = new ManualResetEventSlim())
            {
                queue.AddWork(done.Set);
                Assert.True(done.Wait(TimeSpan.FromSeconds(10)), "the work queue did not run");
            }
        }
    }
}
