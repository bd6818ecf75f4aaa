/*
 * Reads one application setting as a string, by its key.
 */
namespace Shell.Domain.Model.Configuration {
	public interface IConfigurationManagerAccess {
		string AppSettingsGet(string key);
	}
}
