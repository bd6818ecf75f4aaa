/*
 * Mirrors IRepository's operations without inheriting from it, and adds lookup by setting name.
 */
namespace Shell.Domain.Model.Configuration.Repository {
	public interface IGeneralSettingsAccess {
		GeneralSetting[] GetAll();
		void Add(GeneralSetting setting);
		void Delete(GeneralSetting setting);
		void Update(GeneralSetting setting);
		GeneralSetting GetGeneralSetting(string name);
	}
}
