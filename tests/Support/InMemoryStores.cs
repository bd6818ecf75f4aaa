/*
 * Keeps general settings and cached devices in in-memory lists, behind the same access interfaces
 * the program's stores implement. Each list is guarded by a lock on itself, and reads return array
 * copies so callers can iterate while other threads change the list. The device store raises its
 * added, deleted and updated events only after a change has been made or confirmed, and always
 * outside the lock.
 */
using System.Collections.Generic;
using System.Linq;
using Shell.Domain.Model.Configuration.Repository;

namespace Tests.Support
{
    /// <summary>
    /// The general settings kept in memory where the program keeps them in its database.
    /// </summary>
    public class InMemoryGeneralSettingsAccess : IGeneralSettingsAccess
    {
        /// <summary>
        /// Unkeyed list in insertion order. Add does not check for a name already present, so two
        /// entries can share a name, and lookups then return the first.
        /// </summary>
        private readonly List<GeneralSetting> settings = new List<GeneralSetting>();

        public GeneralSetting[] GetAll()
        {
            lock (this.settings)
            {
                return this.settings.ToArray();
            }
        }

        public void Add(GeneralSetting setting)
        {
            lock (this.settings)
            {
                this.settings.Add(setting);
            }
        }

        public void Delete(GeneralSetting setting)
        {
            lock (this.settings)
            {
                // Removes every entry whose name matches, not just the instance given, so all
                // duplicates added under one name go.
                this.settings.RemoveAll(s => s.Name == setting.Name);
            }
        }

        public void Update(GeneralSetting setting)
        {
            lock (this.settings)
            {
                var stored = this.settings.FirstOrDefault(s => s.Name == setting.Name);
                // Copies type and value onto the stored entry with that name. When the caller
                // passes the stored instance itself, its changes are already in place. An unknown
                // name is ignored rather than added.
                if (stored != null && stored != setting)
                {
                    stored.Type = setting.Type;
                    stored.Value = setting.Value;
                }
            }
        }

        public GeneralSetting GetGeneralSetting(string name)
        {
            lock (this.settings)
            {
                return this.settings.FirstOrDefault(s => s.Name == name);
            }
        }
    }

    /// <summary>
    /// The cached devices kept in memory where the program keeps them in its database, with the
    /// same rules: keyed by serial number, a duplicate add is ignored.
    /// </summary>
    public class InMemoryCachedDeviceAccess : ICachedDeviceAccess
    {
        private readonly List<CachedDevice> devices = new List<CachedDevice>();

        public event DeviceRepositoryChangedHandler DeviceAdded;

        public event DeviceRepositoryChangedHandler DeviceDeleted;

        public event DeviceRepositoryChangedHandler DeviceUpdated;

        public CachedDevice[] GetAll()
        {
            lock (this.devices)
            {
                return this.devices.ToArray();
            }
        }

        public void Add(CachedDevice device)
        {
            lock (this.devices)
            {
                // A second device whose serial number is already stored is dropped without an
                // event, so the first instance stays the stored one.
                if (this.devices.Any(d => d.SerialNumber == device.SerialNumber))
                {
                    return;
                }

                this.devices.Add(device);
            }

            // Raised after the lock is left, so handlers run without the store held.
            this.DeviceAdded?.Invoke(device);
        }

        public void Delete(CachedDevice device)
        {
            this.DeleteCachedDevice(device.SerialNumber);
        }

        public void Update(CachedDevice device)
        {
            lock (this.devices)
            {
                // Contains uses the list's equality for CachedDevice, and no fields are copied
                // here: the event only tells listeners that a stored device changed.
                if (!this.devices.Contains(device))
                {
                    return;
                }
            }

            this.DeviceUpdated?.Invoke(device);
        }

        public CachedDevice GetCachedDevice(string serialNumber)
        {
            lock (this.devices)
            {
                return this.devices.FirstOrDefault(d => d.SerialNumber == serialNumber);
            }
        }

        public void DeleteCachedDevice(string serialNumber)
        {
            CachedDevice device;
            lock (this.devices)
            {
                // Looks up by serial number, so Delete removes the stored instance even when it is
                // given a different object with the same serial.
                device = this.devices.FirstOrDefault(d => d.SerialNumber == serialNumber);
                if (device == null)
                {
                    return;
                }

                this.devices.Remove(device);
            }

            this.DeviceDeleted?.Invoke(device);
        }
    }
}
