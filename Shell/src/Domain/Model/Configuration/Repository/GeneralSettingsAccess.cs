/*
 * Logs and forwards add, delete, update and lookup of GeneralSetting rows to a generic Entity
 * Framework repository, matching rows by Name. Unlike CachedDeviceAccess it raises no events, and
 * each change first loads every setting through GetAll to check whether it exists.
 */
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Technical_Services.DataAccess;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
    [ExcludeFromCodeCoverage]
    public class GeneralSettingsAccess : IGeneralSettingsAccess, IRepository<GeneralSetting>
    {
        private readonly EntityFrameworkRepository<GeneralSetting, EntityFrameworkRepository> efRepository;

        public GeneralSettingsAccess()
        {
            this.efRepository = new EntityFrameworkRepository<GeneralSetting, EntityFrameworkRepository>();
        }

        public GeneralSetting[] GetAll()
        {
            Logger.Write("GetAll general settings");
            return efRepository.GetAll().ToArray();
        }

        public void Add(GeneralSetting setting)
        {
            Logger.Write(string.Format("Add general setting {0}", setting.Name));
            // An existing Name turns Add into a silent no-op; the stored Value is left as it was.
            if (this.GetAll().Any(cachedSetting => cachedSetting.Name == setting.Name))
            {
                return;
            }

            this.efRepository.Add(setting);
        }

        public void Delete(GeneralSetting setting)
        {
            Logger.Write(string.Format("Delete general setting {0}", setting.Name));
            // Deletes the stored instance found by Name, so a caller may pass a new object
            // carrying only the name; nothing happens if none matches.
            GeneralSetting existingSetting = this.GetAll()
                .FirstOrDefault(cachedSetting => cachedSetting.Name == setting.Name);

            if (existingSetting != null)
            {
                efRepository.Delete(existingSetting);
            }
        }

        public void Update(GeneralSetting setting)
        {
            Logger.Write(string.Format("Update general setting {0}", setting.Name));
            // Contains compares references, as GeneralSetting does not override Equals, so only an
            // instance returned by the repository is updated.
            if (!GetAll().Contains(setting))
            {
                return;
            }

            efRepository.Update(setting);
        }


        public GeneralSetting GetGeneralSetting(string name)
        {
            Logger.Write(string.Format("GetGeneralSetting get {0}", name));
            // Returns null when no setting has that name.
            return this.efRepository.GetAll().FirstOrDefault(s => s.Name == name);
        }
    }
}
