/*
 * Wraps a generic Entity Framework repository for CachedDevice rows, logging each call and raising
 * DeviceAdded, DeviceUpdated or DeviceDeleted after a change is passed to the store. Add, Update
 * and DeleteCachedDevice first load every row through GetAll to look for a match, so each also
 * writes the GetAll log entry and reads the whole table.
 */
using System;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Technical_Services.DataAccess;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
    [ExcludeFromCodeCoverage]
    public class CachedDeviceAccess : ICachedDeviceAccess, IRepository<CachedDevice>
    {
        private readonly EntityFrameworkRepository<CachedDevice, EntityFrameworkRepository> efRepository;

        public event DeviceRepositoryChangedHandler DeviceAdded;
        public event DeviceRepositoryChangedHandler DeviceDeleted;
        public event DeviceRepositoryChangedHandler DeviceUpdated;

        public CachedDeviceAccess()
        {
            this.efRepository = new EntityFrameworkRepository<CachedDevice, EntityFrameworkRepository>();
        }

        public CachedDevice[] GetAll()
        {
            Logger.Write("GetAll cached devices");
            return efRepository.GetAll().ToArray();
        }

        public void Add(CachedDevice device)
        {
            Logger.Write(string.Format("Add cached devices: {0}", device.SerialNumber));
            // A serial number already present makes Add a silent no-op with no event, so
            // duplicates never reach the store.
            if (GetAll().Any(cachedDevice => cachedDevice.SerialNumber == device.SerialNumber))
            {
                return;
            }

            this.efRepository.Add(device);

            if (this.DeviceAdded != null)
            {
                this.DeviceAdded(device);
            }
        }

        public void Delete(CachedDevice device)
        {
            // Looks up by serial number, so the stored instance, not the passed one, is deleted
            // and sent with DeviceDeleted.
            DeleteCachedDevice(device.SerialNumber);
        }

        public void Update(CachedDevice device)
        {
            Logger.Write(string.Format("Update cached devices: {0}", device.SerialNumber));
            // CachedDevice does not override Equals, so Contains compares references: the update
            // happens only when the passed object is the same instance the repository returned,
            // not merely one with an equal serial number.
            if (!GetAll().Contains(device))
            {
                return;
            }

            efRepository.Update(device);

            if (DeviceUpdated != null)
            {
                DeviceUpdated(device);
            }

            return;
        }

        public CachedDevice GetCachedDevice(string serialNumber)
        {
            Logger.Write(string.Format("Get cached devices: {0}", serialNumber));
            // Returns null when no device has that serial number.
            return this.efRepository.GetAll().FirstOrDefault(d => d.SerialNumber == serialNumber);
        }

        public void DeleteCachedDevice(string serialNumber)
        {
            Logger.Write(string.Format("Delete cached devices: {0}", serialNumber));
            CachedDevice device = GetAll().FirstOrDefault(cachedDevice => cachedDevice.SerialNumber == serialNumber);

            if (device != null)
            {
                this.efRepository.Delete(device);

                if (this.DeviceDeleted != null)
                {
                    this.DeviceDeleted(device);
                }
            }
        }
    }
}
