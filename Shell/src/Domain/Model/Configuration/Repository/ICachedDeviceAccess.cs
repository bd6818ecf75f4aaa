/*
 * Extends the generic repository for cached devices with lookup and deletion by serial number. It
 * also raises an event for each device added, deleted or updated.
 */
using Shell.Technical_Services.DataAccess;

namespace Shell.Domain.Model.Configuration.Repository {
	public delegate void DeviceRepositoryChangedHandler(CachedDevice device);

	public interface ICachedDeviceAccess : IRepository<CachedDevice> {
		event DeviceRepositoryChangedHandler DeviceAdded;
		event DeviceRepositoryChangedHandler DeviceDeleted;
		event DeviceRepositoryChangedHandler DeviceUpdated;
		CachedDevice GetCachedDevice(string serialNumber);
		void DeleteCachedDevice(string serialNumber);
	}
}
