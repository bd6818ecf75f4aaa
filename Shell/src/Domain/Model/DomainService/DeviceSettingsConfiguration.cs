/*
 * Saves a device's configurable settings to an XML file and loads them back, matching entries to
 * the plugin's settings by id. Save writes one setting element per included bool, list or text
 * setting, with name, id and value as attributes. Load first builds new values for every known id,
 * validating list values, and only then applies them through SetSetting. A parse or validation
 * failure therefore stops the load before anything is set.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Shell.Domain.Model.DevicePluginMergeService;

    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    /// <summary>The pc xml configuration.</summary>
    internal class DeviceSettingsConfiguration
    {
        #region Constants

        /// <summary>The root node name.</summary>
        private const string rootNodeName = "settings";

        /// <summary>The setting node name.</summary>
        private const string settingNodeName = "setting";

        /// <summary>The setting description attribute.</summary>
        private const string settingDescriptionAttribute = "description";

        /// <summary>The setting id attribute.</summary>
        private const string settingIdAttribute = "id";

        /// <summary>The setting value attribute.</summary>
        private const string settingValueAttribute = "value";

        #endregion

        /// <summary>The load from xml.</summary>
        /// <param name="fileName">The file name.</param>
        internal static void Load(string fileName, IDevicePluginAdapter devicePlugin)
        {
            XDocument document;
            // DTD processing is prohibited and no resolver is set, so a file containing a DTD
            // raises XmlException and no external resources are fetched while reading.
            var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(fileName, readerSettings))
            {
                document = XDocument.Load(reader);
            }

            // Setting elements are found at any depth, not only under the root. The query is lazy
            // and runs inside the loop below, where an element missing any of the three attributes
            // throws NullReferenceException.
            var settingsToLoad = document.Descendants(settingNodeName)
                .Select(
                    element =>
                    new
                        {
                            description = element.Attribute(settingDescriptionAttribute).Value,
                            id = element.Attribute(settingIdAttribute).Value,
                            value = element.Attribute(settingValueAttribute).Value
                        });
            // Values are keyed by setting id, so if the file lists the same id twice, the later
            // entry's value wins.
            var settingsToSet = new Dictionary<Guid, IBaseSettingValue>();
            foreach (var settingFromConfigFile in settingsToLoad)
            {
                // Every file entry scans every group and setting. Entries whose id matches
                // nothing, or whose current value is of another type, are skipped without error.
                foreach (SettingsGroup group in devicePlugin.Settings.SettingsGroups)
                {
                    // Handle each setting
                    foreach (Setting setting in group.Settings)
                    {
                        // Compare by id (unique) instead of by Name, which may be localized
                        var settingId = setting.Id.ToString();
                        // Guid.ToString gives the lowercase, hyphenated form without braces, and
                        // string equality is ordinal. An id written in upper case or inside braces
                        // therefore matches nothing and is ignored.
                        if (settingId == settingFromConfigFile.id)
                        {
                            if (setting.Value is BoolSettingValue)
                            {
                                // bool.Parse accepts True or False in any letter case and throws
                                // FormatException for anything else, such as 1 or yes.
                                settingsToSet[setting.Id] = new BoolSettingValue(bool.Parse(settingFromConfigFile.value));
                            }

                            var listSettingValue = setting.Value as ListSettingValue;
                            if (listSettingValue != null)
                            {
                                // Validate it is allowed value from config file
                                if (!listSettingValue.Values.Contains(settingFromConfigFile.value))
                                {
                                    // The check is exact and case-sensitive. For example, with
                                    // allowed values Low and High, a file value of high throws
                                    // here, before any setting has been applied.
                                    throw new Exception("Incompatible list setting value");
                                }

                                // The allowed values are copied into a new list and only the
                                // selection is replaced, so the device's options stay as they
                                // were.
                                settingsToSet[setting.Id] = new ListSettingValue(new List<string>(listSettingValue.Values), settingFromConfigFile.value);
                            }

                            var textSettingValue = setting.Value as TextSettingValue;
                            if (textSettingValue != null)
                            {
                                // Text values keep the current setting's length limits and
                                // pattern, and the text itself is not checked against them here.
                                settingsToSet[setting.Id] = new TextSettingValue(settingFromConfigFile.value, textSettingValue.MinLength, textSettingValue.MaxLength, textSettingValue.RegexPattern, textSettingValue.RegexPatternErrorMessage);
                            }
                        }
                    }
                }
            }

            // Set/apply the settings values
            int settingCount = 0;
            Logger.Write("DeviceSettingsConfiguration.Load starting setting settings values");
            foreach (var item in settingsToSet)
            {
                Logger.Write(string.Format("SetSettings for id {0}", item.Key));
                devicePlugin.SetSetting(item.Key, item.Value);
                settingCount++;
            }

            Logger.Write("DeviceSettingsConfiguration.Load done");
            // The count is checked only after applying. A file with no matching settings therefore
            // throws here after nothing was set, while a single match is enough to avoid it.
            if (settingCount == 0)
            {
                throw new Exception("No settings found in file");
            }
        }

        /// <summary>The save to xml.</summary>
        /// <param name="fileName">The file name.</param>
        /// <param name="devicePlugin">The device see.</param>
        internal static void Save(string fileName, IDevicePluginAdapter devicePlugin)
        {
            // Only bool, list and text values are written. Other value types are skipped, as are
            // settings whose IncludeInConfigurationFile is false.
            var rootElement = new XElement(rootNodeName);
            foreach (SettingsGroup group in devicePlugin.Settings.SettingsGroups)
            {
                foreach (Setting setting in group.Settings)
                {
                    if (setting.IncludeInConfigurationFile == false)
                    {
                        continue;
                    }

                    if (setting.Value is BoolSettingValue)
                    {
                        BoolSettingValue settingValue = setting.Value as BoolSettingValue;
                        // XAttribute writes a bool as true or false in lower case, which
                        // bool.Parse in Load reads back.
                        rootElement.Add(
                            new XElement(
                                settingNodeName, 
                                new XAttribute(settingDescriptionAttribute, setting.Name), 
                                new XAttribute(settingIdAttribute, setting.Id.ToString()), 
                                new XAttribute(settingValueAttribute, settingValue.Value)));
                    }

                    if (setting.Value is ListSettingValue)
                    {
                        ListSettingValue settingValue = setting.Value as ListSettingValue;
                        rootElement.Add(
                            new XElement(
                                settingNodeName, 
                                new XAttribute(settingDescriptionAttribute, setting.Name), 
                                new XAttribute(settingIdAttribute, setting.Id.ToString()), 
                                new XAttribute(settingValueAttribute, settingValue.Value)));
                    }

                    if (setting.Value is TextSettingValue)
                    {
                        TextSettingValue settingValue = setting.Value as TextSettingValue;
                        rootElement.Add(
                            new XElement(
                                settingNodeName,
                                new XAttribute(settingDescriptionAttribute, setting.Name),
                                new XAttribute(settingIdAttribute, setting.Id.ToString()),
                                new XAttribute(settingValueAttribute, settingValue.Value)));
                    }
                }
            }

            var xmlDoc = new XDocument(rootElement);
            // Save overwrites any existing file at fileName. Load requires the description
            // attribute to be present but ignores its value.
            xmlDoc.Save(fileName);
        }
    }
}
