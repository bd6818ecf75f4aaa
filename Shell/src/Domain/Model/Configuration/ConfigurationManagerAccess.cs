/*
 * Reads one value from the application's app settings through `ConfigurationManager`, behind an
 * interface so that callers such as `GeneralSettingsBuilder` can be given another implementation.
 */
using System.Diagnostics.CodeAnalysis;
using System.Configuration;

namespace Shell.Domain.Model.Configuration
{
    [ExcludeFromCodeCoverage]
    public class ConfigurationManagerAccess : IConfigurationManagerAccess
    {
        public string AppSettingsGet(string key)
        {
            return ConfigurationManager.AppSettings.Get(key);
        }
    }
}
