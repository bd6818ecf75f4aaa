/*
 * Builds the table of default general settings, keyed by setting name. Each entry holds its name,
 * a type tag and a default string value. Three defaults (dashboard, not-connected devices,
 * presence) come from app settings through the passed access object. The other defaults are fixed
 * literals or null. Each call returns a new dictionary, so a caller can change it without
 * affecting later calls. Each key equals its entry's `Name`.
 */
using System.Collections.Generic;
using Shell.Domain.Model.Configuration.Repository;

namespace Shell.Domain.Model.Configuration
{   
    /// <summary>
    /// Holds only constants and one builder method, so it needs no instance.
    /// </summary>
    public static class GeneralSettingsBuilder
    {
        
        /// <summary>
        /// The dictionary keys are the string values, not the constant names: "ShowMiniMenu" is the
        /// key here. Renaming a constant leaves stored data alone, but changing a string changes
        /// the key under which the setting is found.
        /// </summary>
        public const string SHOW_DASHBOARD_SETTING_NAME                      = "ShowMiniMenu";
        public const string SHOW_NOT_CONNECTED_DEVICES_IN_DASHBOARD_SETTING_NAME = "ShowNotConnectedDevicesInDashboard";
        public const string SHOW_PRODUCT_REGISTRATION_FORM_SETTING_NAME      = "ShowProductRegistrationForm";
        public const string IS_DIRECT_NPS_RATED_SETTING_NAME                 = "IsDirectNpsRated";
        public const string NPS_DASHBOARD_ACTION_SETTING_NAME                = "NpsDashboardAction";
        public const string NPS_DASHBOARD_ACTION_TIMESTAMP_SETTING_NAME      = "NpsDashboardActionTimestamp";
        public const string AUTO_CHECK_FOR_UPDATES_SETTING_NAME               = "AutoCheckForUpdates";
        public const string PRESENCE_SETTING_NAME                            = "Presence";
        public const string INTRO_SHOWN_FOR_VERSION_SETTING_NAME             = "IntroShownForVersion";
        public const string DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME          = "DirectUpdateAvailable";
        public const string DIRECT_DOWNLOAD_URL_SETTING_NAME                 = "DirectDownloadUrl";
        public const string DIRECT_RELEASE_NOTE_URL_SETTING_NAME             = "DirectReleaseNoteUrl";
        /// <summary>
        /// The key string is "LastUpdateCheckUTC" even though the constant uses different wording;
        /// anything looking the entry up by literal must use that string.
        /// </summary>
        public const string DIRECT_LAST_UPDATE_CHECK_SETTING_NAME            = "LastUpdateCheckUTC";
        public const string DIRECT_LATEST_VERSION_SETTING_NAME               = "DirectLatestVersion";
        
        /// <summary>
        /// Type tags are plain strings stored beside each `Value`, which is always a string. They
        /// say how a reader is meant to interpret `Value`; this class does no conversion itself.
        /// </summary>
        public const string TYPE_BOOL                                   = "Bool";
        public const string TYPE_STRING                                 = "String";
        public const string TYPE_VERSION                                = "Version";
        public const string TYPE_URL                                    = "Url";
        public const string TYPE_DATETIME                               = "DateTime";
        
        /// <summary>
        /// "True" and "False" match the output of `bool.ToString()`, and `bool.Parse` accepts them,
        /// so bool entries round-trip through these literals.
        /// </summary>
        public const string VALUE_TRUE                                  = "True";
        public const string VALUE_FALSE                                 = "False";
        
        /// <summary>
        /// `configManager` is dereferenced three times while the dictionary is built, so it must
        /// not be null. With `ConfigurationManagerAccess`, a key missing from app settings makes
        /// `AppSettingsGet` return null, so that setting starts with a null `Value` rather than
        /// "True" or "False".
        /// </summary>
        public static Dictionary<string, GeneralSetting> BuildDefaultSettings(IConfigurationManagerAccess configManager)
        {
            return new Dictionary<string, GeneralSetting>() 
            {
                { 
                    SHOW_DASHBOARD_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = SHOW_DASHBOARD_SETTING_NAME, 
                        Type  = TYPE_BOOL, 
                        Value = configManager.AppSettingsGet("DefaultShowDashboard")
                    }
                }, 
                { 
                    SHOW_NOT_CONNECTED_DEVICES_IN_DASHBOARD_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = SHOW_NOT_CONNECTED_DEVICES_IN_DASHBOARD_SETTING_NAME, 
                        Type  = TYPE_BOOL, 
                        Value = configManager.AppSettingsGet("DefaultShowNotConnectedDevices")
                    }
                }, 
                { 
                    SHOW_PRODUCT_REGISTRATION_FORM_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = SHOW_PRODUCT_REGISTRATION_FORM_SETTING_NAME, 
                        Type  = TYPE_BOOL, 
                        Value = VALUE_TRUE
                    }
                }, 
                { 
                    IS_DIRECT_NPS_RATED_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = IS_DIRECT_NPS_RATED_SETTING_NAME, 
                        Type  = TYPE_BOOL, 
                        Value = VALUE_FALSE
                    }
                }, 
                { 
                    NPS_DASHBOARD_ACTION_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = NPS_DASHBOARD_ACTION_SETTING_NAME, 
                        Type  = TYPE_STRING, 
                        Value = null
                    }
                }, 
                { 
                    NPS_DASHBOARD_ACTION_TIMESTAMP_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = NPS_DASHBOARD_ACTION_TIMESTAMP_SETTING_NAME, 
                        Type  = TYPE_DATETIME, 
                        Value = null
                    }
                },  
                { 
                    AUTO_CHECK_FOR_UPDATES_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name   = AUTO_CHECK_FOR_UPDATES_SETTING_NAME, 
                        Type   = TYPE_BOOL,
                        Value  = VALUE_TRUE 
                    }
                }, 
                { 
                    PRESENCE_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = PRESENCE_SETTING_NAME, 
                        Type  = TYPE_BOOL,
                        Value = configManager.AppSettingsGet("DefaultEnablePresence")
                    }
                }, 
                { 
                    INTRO_SHOWN_FOR_VERSION_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = INTRO_SHOWN_FOR_VERSION_SETTING_NAME, 
                        Type  = TYPE_VERSION,
                        Value = "0.0.0.1"
                    }
                },
                { 
                    DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = DIRECT_IS_UPDATE_AVAILABLE_SETTING_NAME, 
                        Type  = TYPE_BOOL,
                        Value = VALUE_FALSE
                    }
                }, 
                { 
                    DIRECT_DOWNLOAD_URL_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = DIRECT_DOWNLOAD_URL_SETTING_NAME, 
                        Type  = TYPE_URL,
                        Value = null
                    }
                }, 
                { 
                    DIRECT_RELEASE_NOTE_URL_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = DIRECT_RELEASE_NOTE_URL_SETTING_NAME, 
                        Type  = TYPE_URL,
                        Value = null
                    }
                },
                { 
                    DIRECT_LAST_UPDATE_CHECK_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = DIRECT_LAST_UPDATE_CHECK_SETTING_NAME, 
                        Type  = TYPE_DATETIME,
                        Value = null
                    }
                }, 
                { 
                    DIRECT_LATEST_VERSION_SETTING_NAME, 
                    new GeneralSetting() 
                    {
                        Name  = DIRECT_LATEST_VERSION_SETTING_NAME, 
                        Type  = TYPE_VERSION,
                        Value = null
                    }
                }   
            };            
        }
    }
}
