/*
 * Keeps a registry of features keyed by interface type. Each added or removed plugin is forwarded
 * to every feature whose key is an interface that the plugin's runtime type implements. Keys that
 * are classes never match, since only the plugin's interfaces are compared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shell.Domain.Model.FeatureService
{
    public class FeatureService : IFeatureService
    {
        public FeatureService()
        {
            this.Features = new Dictionary<Type, IFeature>();
        }

        public Dictionary<Type, IFeature> Features { get; private set; }

        public void AddDevicePlugin(object plugin)
        {
            Type[] interfaces = plugin.GetType().GetInterfaces();
            foreach (var entry in this.Features.Where(entry => interfaces.Contains(entry.Key)))
            {
                entry.Value.AddDevicePlugin(plugin);
            }
        }

        public void RemoveDevicePlugin(object plugin)
        {
            Type[] interfaces = plugin.GetType().GetInterfaces();
            foreach (var entry in this.Features.Where(entry => interfaces.Contains(entry.Key)))
            {
                entry.Value.RemoveDevicePlugin(plugin);
            }
        }
    }
}
