/*
 * Builds and holds the application's configuration: read-only switches taken once from app
 * settings and the command line, user settings and update information stored as named string
 * entries through the general-settings store, and a cache of device records. The constructor
 * migrates stored settings. It keeps only entries whose name and Type match a default, fills the
 * gaps with defaults, deletes every entry it read, writes the merged set back with forced saves,
 * and then reloads it into memory. The save methods compare against the in-memory values, write
 * only differing entries unless forced, and raise change events. One lock guards settings and
 * update info and another guards the device cache, while repository device events are turned into
 * models and re-raised.
 */
namespace Shell.Domain.Model.Configuration
{
    using Repository;
    using ConfigurationModels;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Shell.Domain.DataTransferObjects;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Impementation for providing all general application settings, 
    /// e.g. application version, user specific general settings.
    /// </summary>
    public class Configuration : IConfiguration
    {   
        /// <summary>
        /// Contains the default general settings.
        /// </summary>
        private Dictionary<string, GeneralSetting> defaultGeneralSettings;
        
        /// <summary>
        /// Contains the general settings saved in the database.
        /// </summary>
        private IGeneralSettingsAccess generalSettingsAccess;

        /// <summary>
        /// Contains the cached devices saved in the database.
        /// </summary>
        private ICachedDeviceAccess cachedDevices;

        /// <summary>
        /// Gives access to properties in the app settings section of the configuration.
        /// </summary>
        private IConfigurationManagerAccess configManager;

        /// <summary>
        /// Lock object used for updating the general settings.
        /// </summary>
        private object generalSettingsLockObject;

        /// <summary>
        /// Lock object used for updating the cached devices.
        /// </summary>
        private object cachedDevicesLockObject;

        /// <summary>
        /// Contains the actual general settings.
        /// </summary>
        private readonly GeneralSettingsModel generalSettings;

        #region Public Constructors

        /// <summary>
        /// Construct the configuration.
        /// </summary>
        /// <param name="configManager">Access to the properties in the config file.</param>
        /// <param name="generalSettingsAccess">Access to the database with general user settings.</param>
        /// <param name="cachedDevices">Access to the database with cached devices.</param>
        public Configuration(IConfigurationManagerAccess configManager, IGeneralSettingsAccess generalSettingsAccess, ICachedDeviceAccess cachedDevices)
        {
            // The settings methods lock generalSettingsLockObject and the cache methods lock
            // cachedDevicesLockObject, so work on one side does not wait for the other.
            generalSettingsLockObject = new object();
            cachedDevicesLockObject = new object();
            this.configManager = configManager;
            this.generalSettingsAccess = generalSettingsAccess;
            this.cachedDevices = cachedDevices;

            // Set default values before they may be changed
            DirectUpdateInfo = new DirectUpdateInfoModel();
            // DirectUpdateInfo and generalSettings start as fresh models. The forced saves further
            // down compare against them and then overwrite them field by field, so both must exist
            // before any save runs.
            this.generalSettings = new GeneralSettingsModel();

            // Get general default settings
            defaultGeneralSettings = GeneralSettingsBuilder.BuildDefaultSettings(configManager);

            // Get all application settings first
            string visible = configManager.AppSettingsGet("Visible");
            // Each app setting is applied only when present and non-empty; otherwise the get-only
            // property keeps its default of false. Convert.ToBoolean accepts True or False in any
            // letter case and throws FormatException for any other text, which ends construction
            // with that exception.
            if (!String.IsNullOrEmpty(visible))
            {
                // Get-only auto-properties such as Visible can be assigned only in a constructor,
                // so these flags are fixed for the lifetime of the instance.
                this.Visible = Convert.ToBoolean(visible);
            }

            // When XpressDeployed is true, LoadGeneralSettings forces AutoCheckForUpdates to false
            // whatever the stored value is.
            string xpressDeployed = configManager.AppSettingsGet("XpressDeployed");
            if (!String.IsNullOrEmpty(xpressDeployed))
            {
                this.XpressDeployed = Convert.ToBoolean(xpressDeployed);
            }

            // Within this class, ShowExceptions is only read from configuration here and exposed
            // through its property.
            string showExceptions = configManager.AppSettingsGet("ShowExceptions");
            if (!String.IsNullOrEmpty(showExceptions))
            {
                this.ShowExceptions = Convert.ToBoolean(showExceptions);
            }

            // EnableProductRegistrationForm gates ShowProductRegistrationForm. When it is false,
            // the migration below stores false and LoadGeneralSettings pins the in-memory value to
            // false.
            string enableProductRegistrationForm = configManager.AppSettingsGet("EnableProductRegistrationForm");
            if (!String.IsNullOrEmpty(enableProductRegistrationForm))
            {
                this.EnableProductRegistrationForm = Convert.ToBoolean(enableProductRegistrationForm);
            }

            // The NPS switch is kept in a local instead of a property because it is used once,
            // below, to decide whether the stored NpsDashboardAction survives the migration.
            string enableNpsNotification = configManager.AppSettingsGet("EnableNpsNotification");
            bool enableNps = false;
            if (!String.IsNullOrEmpty(enableNpsNotification))
            {
                enableNps = Convert.ToBoolean(enableNpsNotification);
            }

            // Guid.Parse throws FormatException on malformed text. When the key is absent or
            // empty, PreferredSoftphoneId stays Guid.Empty.
            var preferredSoftphoneId = configManager.AppSettingsGet("PreferredSoftphoneId");
            if (!string.IsNullOrEmpty(preferredSoftphoneId))
            {
                this.PreferredSoftphoneId = Guid.Parse(preferredSoftphoneId);
            }

            TimeSpan updateCheckInterval;
            // TryParse with the en-US culture reads the constant d.hh:mm:ss form; for example,
            // 1.02:30:00 is one day, two hours and thirty minutes. Missing or unparsable text,
            // including null, leaves UpdateCheckInterval at TimeSpan.Zero.
            if (TimeSpan.TryParse(configManager.AppSettingsGet("UpdateCheckInterval"), new CultureInfo("en-US"), out updateCheckInterval))
            {
                this.UpdateCheckInterval = updateCheckInterval;
            }

            // Get and delete all user settings and create return the ones that are already set, i.e. old settings
            var generalSettings = generalSettingsAccess.GetAll();

            // Remove the old settings that are not in the actual ones, 
            // i.e. possible remains from versions before updating
            var oldSettings = new Dictionary<string, GeneralSetting>();

            // The local generalSettings shadows the field of the same name and holds the entries
            // read from storage. A stored entry is kept only if its name is a default key and its
            // Type equals that default's Type. The All-based test is true exactly when some
            // default key equals the name, and the && stops before the indexer when it does not,
            // so the lookup cannot miss.
            foreach (var obtainedSetting in generalSettings)
            {
                // Check if the setting exists in default and in this version
                if (!defaultGeneralSettings.Keys.All(s => s != obtainedSetting.Name) && obtainedSetting.Type == defaultGeneralSettings[obtainedSetting.Name].Type)
                {
                    // If storage holds several entries with one name, the last one read wins
                    // because the indexer assignment overwrites earlier ones.
                    oldSettings[obtainedSetting.Name] = obtainedSetting;
                }
            }

            // Add the default settings that are not already set
            foreach (GeneralSetting defaultSetting in defaultGeneralSettings.Values)
            {
                // Defaults fill only the names that no kept entry supplied, so stored user values
                // take precedence and every default name is present in oldSettings for the indexer
                // lookups below.
                if (!oldSettings.ContainsKey(defaultSetting.Name))
                {
                    oldSettings[defaultSetting.Name] = defaultSetting;
                }
            }

            // Delete all the settings
            foreach (GeneralSetting settingToDelete in generalSettings)
            {
                // Every entry that was read is deleted, including the kept ones and any stray
                // names. The forced saves below write the merged values back, so storage holds the
                // names those saves write rather than whatever was there before.
                generalSettingsAccess.Delete(settingToDelete);
            }            

            // Create an application update info with retrieved general settings
            var updateInfo = new DirectUpdateInfoModel()
                                 {
                                     DownloadUrl = oldSettings["DirectDownloadUrl"].Value == null ? null : new Uri(oldSettings["DirectDownloadUrl"].Value),
                                     LatestVersion = oldSettings["DirectLatestVersion"].Value == null ? null : new Version(oldSettings["DirectLatestVersion"].Value),
                                     IsUpdateAvailable = oldSettings["DirectUpdateAvailable"].Value == "True",
                                     ReleaseNoteUrl = oldSettings["DirectReleaseNoteUrl"].Value == null ? null : new Uri(oldSettings["DirectReleaseNoteUrl"].Value),
                                 };

            // Bool settings in this class count as on only when the stored text is exactly True,
            // because string == is ordinal and case-sensitive, and bool.ToString writes that text.
            // The last-check time is parsed in its own try block, so a bad value is logged and
            // LastCheckUtc is left unset instead of failing construction.
            GeneralSetting setting = oldSettings["LastUpdateCheckUTC"];
            if (setting != null && setting.Value != null)
            {
                try
                {
                    // RoundtripKind restores the DateTimeKind written by the O format, so a value
                    // saved from a UTC time, ending in Z, parses back as Utc rather than being
                    // converted to local time.
                    updateInfo.LastCheckUtc = DateTime.Parse(setting.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
                catch (Exception ex)
                {
                    Logger.Write("Configuration: Unable to create last check DateTime");
                    Logger.Write(ex.Message);
                }
            }

            // Writing the update info to the database
            this.SaveDirectUpdateInfo(updateInfo, true);

            // Create general settings for this version with retrieved settings
            var newSettings = new GeneralSettingsModel()
                                {
                                    ShowDashboard = oldSettings["ShowMiniMenu"].Value == "True",
                                    ShowNotConnectedDevicesInDashboard = (oldSettings["ShowNotConnectedDevicesInDashboard"].Value == "True"),
                                    NpsDashboardAction = enableNps ? oldSettings["NpsDashboardAction"].Value : NpsDashboardAction.No.ToString(),
                                    IsDirectNpsRated = oldSettings["IsDirectNpsRated"].Value == "True",
                                    AutoCheckForUpdates = oldSettings["AutoCheckForUpdates"].Value == "True",
                                    EnablePresence = oldSettings["Presence"].Value == "True",
                                    ShowProductRegistrationForm = this.EnableProductRegistrationForm && oldSettings["ShowProductRegistrationForm"].Value == "True",
                                    IntroShownForVersion = (oldSettings["IntroShownForVersion"].Value == null) ? null : new Version(oldSettings["IntroShownForVersion"].Value),
                                };

            // The model built above reads ShowMiniMenu into ShowDashboard, resets
            // NpsDashboardAction to No unless the NPS switch is on, and shows the registration
            // form only when configuration enables it. The null-conditional covers both a missing
            // entry and a null Value, and both fall to the else branch.
            GeneralSetting lastNpsActionSetting = oldSettings["NpsDashboardActionTimestamp"];
            if (lastNpsActionSetting?.Value != null)
            {
                try
                {
                    newSettings.NpsDashboardActionTimestamp = DateTime.Parse(
                        lastNpsActionSetting.Value,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind);
                }
                catch (Exception ex)
                {
                    Logger.Write("Configuration: Unable to create last NPS Dashboard action DateTime");
                    Logger.Write(ex.Message);
                }
            }
            else
            {
                // DateTime.Now has Local kind. The O format used when saving includes its offset,
                // so the stored text still identifies the same instant when parsed back.
                newSettings.NpsDashboardActionTimestamp = DateTime.Now;
            }

            // Writing the settings to the database
            this.SaveGeneralSettings(newSettings, true);              
            
            // SaveGeneralSettings ran with forceWrite true because the fresh generalSettings field
            // may already equal parts of newSettings, and an unforced save would skip those names
            // after they were deleted above. LoadApplicationUpdateInfo then rereads the update
            // entries just written into DirectUpdateInfo and may clear IsUpdateAvailable.
            this.LoadApplicationUpdateInfo();

            // Repository device events are hooked only after the settings migration. Each handler
            // converts the entity to a model and re-raises it through this class's own cache
            // events.
            this.cachedDevices.DeviceAdded += OnDeviceAdded;
            this.cachedDevices.DeviceDeleted += OnDeviceDeleted;
            this.cachedDevices.DeviceUpdated += OnDeviceUpdated;
                        
            // LoadGeneralSettings rereads the stored settings and then applies the Visible,
            // XpressDeployed and EnableProductRegistrationForm overrides, so the in-memory model
            // can differ from newSettings.
            this.LoadGeneralSettings();

            // These tracking lines log newSettings under the RI category, which means values from
            // before the load overrides. ShowDashboard is logged as stored even when Visible later
            // forces it off in memory.
            Logger.Write($"[Track:Setting: Direct Dashboard.{(newSettings.ShowDashboard ? "On" : "Off")}]", "RI");
            Logger.Write($"[Track:Setting: Show not connected devices in Direct Dashboard.{(newSettings.ShowNotConnectedDevicesInDashboard ? "On" : "Off")}]", "RI");
            Logger.Write($"[Track:Setting: Presence.{(newSettings.EnablePresence ? "On" : "Off")}]", "RI");
            Logger.Write($"[Track:Setting: Update Notifications.{(newSettings.AutoCheckForUpdates ? "On" : "Off")}]", "RI");
            Logger.Write($"[Track:Setting: Enable product registration form.{(this.EnableProductRegistrationForm ? "On" : "Off")}]", "RI");
            // GetCommandLineArgs includes the program path as its first element, which matches no
            // case, so only the listed switches have an effect. A switch given twice just sets the
            // same flag again.
            var args = Environment.GetCommandLineArgs();
            foreach (var arg in args)
            {
                switch (arg)
                {
                    // Both spellings set EnableResetDevicePassword. Like the other get-only flags,
                    // it can be set only here in the constructor, and it stays false when neither
                    // switch is given.
                    case "/nopwd":
                    case "--remove-passwords":
                        this.EnableResetDevicePassword = true;
                        break;
                    // The string switch compares ordinally and case-sensitively, so only the exact
                    // text /allsoftphones sets AllSoftphoneIntegrations.
                    case "/allsoftphones":
                        this.AllSoftphoneIntegrations = true;
                        break;
                }
            }
        }

        #endregion // Public Constructors

        #region Events

        /// <summary>
        /// Occurs when a parameter in <see cref="GeneralSettings"/> have been changed.
        /// </summary>
        public event ConfigurationChangedHandler ConfigurationChanged;

        /// <summary>
        /// Event indicating that a new device is added to the cache.
        /// </summary>
        public event CachedDeviceChangedHandler CachedDeviceAdded;

        /// <summary>
        /// Event indicating that a device is deleted from the cache.
        /// </summary>
        public event CachedDeviceChangedHandler CachedDeviceDeleted;

        /// <summary>
        /// Event indicating that a device in the cache is updated.
        /// </summary>
        public event CachedDeviceChangedHandler CachedDeviceUpdated;

        /// <summary>
        /// Indicates that the settings for an update have been updated.
        /// </summary>
        public event DirectUpdateInfoChangedHandler DirectUpdateInfoChanged;

        #endregion // Events

        #region Public Properties

        /// <summary>
        /// The name of the product.
        /// </summary>
        public string ProductName
        {
            get
            {
                // Read from the Shell resources on each access rather than cached in a field.
                return Shell.Properties.Resources.APPLICATION_NAME;
            }
        }

        /// <summary>
        /// The version of the product.
        /// </summary>
        public Version ProductVersion
        {
            get
            {
                // GetExecutingAssembly returns the assembly that contains this class, so this is
                // that assembly's version. LoadApplicationUpdateInfo compares the stored latest
                // version against it.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        /// <summary>
        /// Determines whether the application should use the UI or run silently.
        /// </summary>
        public bool Visible { get; }

        /// <summary>
        /// True if the application has been deployed using XPRESS.
        /// </summary>
        public bool XpressDeployed { get; }

        /// <summary>
        /// True if exceptions should be explicitly shown in a pop-up message box. Debugging help.
        /// </summary>
        public bool ShowExceptions { get; }

        /// <summary>
        /// Indicates whether the product registration form is enabled.
        /// </summary>
        public bool EnableProductRegistrationForm { get; }

        /// <summary>
        /// ID for a preferred softphone.
        /// </summary>
        public Guid PreferredSoftphoneId { get; }

        /// <summary>
        /// Flag that determines if the Reset button will show when connecting to a device.
        /// </summary>
        public bool EnableResetDevicePassword { get; }

        /// <summary>
        /// Flag that determines if all integrations can be connected to when XPRESS deployed.
        /// </summary>
        public bool AllSoftphoneIntegrations { get; }

        /// <summary>
        /// The interval between checks to see whether an update is available.
        /// </summary>
        public TimeSpan UpdateCheckInterval { get; }

        /// <summary>
        /// General settings for the user.
        /// </summary>
        public GeneralSettingsModel GeneralSettings
        {
            get
            {
                // Callers receive the object returned by Clone, not the generalSettings field.
                // Stored settings change through SaveGeneralSettings, which updates the database
                // and the field together. This getter takes no lock.
                return (GeneralSettingsModel)this.generalSettings.Clone();
            }
        }

        /// <summary>
        /// Information about RalmeVex update status, download URL, etc.
        /// </summary>
        public DirectUpdateInfoModel DirectUpdateInfo { get; }

        #endregion // Public Properties

        #region Public Methods

        /// <summary>
        /// Retrieves the general settings from the database, checks if it exists, else creates a default one 
        /// and stores it in the database and returns the setting.
        /// </summary>
        public GeneralSettingsModel LoadGeneralSettings()
        {
            // The whole reload runs under generalSettingsLockObject. Each stored entry overwrites
            // the in-memory value only if the entry exists, so a missing name keeps whatever the
            // field already held.
            lock (generalSettingsLockObject)
            {
                // Without UI, ShowDashboard is forced false in memory only. The stored
                // ShowMiniMenu entry is left unchanged and is read again on a later run where
                // Visible is true.
                if (!Visible)
                {
                    generalSettings.ShowDashboard = false;
                }
                else
                {
                    var showMiniMenuSetting = generalSettingsAccess.GetGeneralSetting("ShowMiniMenu");
                    if (showMiniMenuSetting != null)
                    {
                        generalSettings.ShowDashboard = showMiniMenuSetting.Value == "True";
                    }
                }

                var showNotConnectedSetting = generalSettingsAccess.GetGeneralSetting("ShowNotConnectedDevicesInDashboard");
                if (showNotConnectedSetting != null)
                {
                    generalSettings.ShowNotConnectedDevicesInDashboard = showNotConnectedSetting.Value == "True";
                }

                var isNpsRatedSetting = generalSettingsAccess.GetGeneralSetting("IsDirectNpsRated");
                if (isNpsRatedSetting != null)
                {
                    generalSettings.IsDirectNpsRated = isNpsRatedSetting.Value == "True";
                }

                // The action is copied as raw text, including a null Value, with no check against
                // the NpsDashboardAction names.
                var npsDashboardActionSetting = generalSettingsAccess.GetGeneralSetting("NpsDashboardAction");
                if (npsDashboardActionSetting != null)
                {
                    generalSettings.NpsDashboardAction = npsDashboardActionSetting.Value;
                }

                // A stored timestamp that cannot be parsed, including a null Value that makes
                // DateTime.Parse throw, is logged and the previous in-memory timestamp is kept.
                var lastNpsDashboardActionSetting = generalSettingsAccess.GetGeneralSetting("NpsDashboardActionTimestamp");
                if (lastNpsDashboardActionSetting != null)
                {
                    try
                    {
                        generalSettings.NpsDashboardActionTimestamp = DateTime.Parse(
                            lastNpsDashboardActionSetting.Value,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create last NPS Dashboard action DateTime");
                        Logger.Write(ex.Message);
                    }
                }

                // When deployed with XPRESS, automatic update checks are always off in memory and
                // the stored AutoCheckForUpdates entry is not read.
                if (XpressDeployed)
                {
                    generalSettings.AutoCheckForUpdates = false;
                }
                else
                {
                    var autoCheckForUpdatesSetting = generalSettingsAccess.GetGeneralSetting("AutoCheckForUpdates");
                    if (autoCheckForUpdatesSetting != null)
                    {
                        generalSettings.AutoCheckForUpdates = autoCheckForUpdatesSetting.Value == "True";
                    }
                }

                // When configuration disables the registration form, the stored preference is not
                // read and the form stays hidden in memory.
                if (!EnableProductRegistrationForm)
                {
                    generalSettings.ShowProductRegistrationForm = false;
                }
                else
                {
                    var showProductRegistrationFormSetting = generalSettingsAccess.GetGeneralSetting("ShowProductRegistrationForm");
                    if (showProductRegistrationFormSetting != null)
                    {
                        generalSettings.ShowProductRegistrationForm = showProductRegistrationFormSetting.Value == "True";
                    }
                }

                var presenceSetting = generalSettingsAccess.GetGeneralSetting("Presence");
                if (presenceSetting != null)
                {
                    generalSettings.EnablePresence = presenceSetting.Value == "True";
                }
                
                var intro = generalSettingsAccess.GetGeneralSetting("IntroShownForVersion");
                if (intro != null)
                {
                    Version version;
                    var couldParse = Version.TryParse(intro.Value, out version);
                    generalSettings.IntroShownForVersion = couldParse ? version : new Version(0,0,0,1);
                }
                else
                {
                    generalSettings.IntroShownForVersion = new Version(0, 0, 0, 1);
                }

                // ConfigurationChanged is raised while the lock is still held, so handlers run
                // inside it. A handler on the same thread can re-enter the lock because Monitor
                // locks are re-entrant.
                this.ConfigurationChanged?.Invoke();

                // Returns the GeneralSettings property, that is, the result of Clone rather than
                // the field.
                return this.GeneralSettings;
            }
        }

        /// <summary>
        /// Store the user's general settings in the database.
        /// </summary>
        /// <param name="gsModel">The settings to store.</param>
        public void SaveGeneralSettings(GeneralSettingsModel gsModel)
        {
            // Public saves are unforced, so only settings whose value differs from the in-memory
            // model are written.
            SaveGeneralSettings(gsModel, false);
        }


        /// <summary>
        /// Store the user's general settings in the database.
        /// </summary>
        /// <param name="gsModel">The settings to store.</param>
        /// <param name="forceWrite">Force a database update for all settings.</param>
        private void SaveGeneralSettings(GeneralSettingsModel gsModel, bool forceWrite)
        {
            // Each block below follows one pattern. If the in-memory value differs from gsModel or
            // forceWrite is set, it looks up the stored entry by name, adds it with its Type when
            // absent or updates its Value when present, and then copies the value into the field.
            // A null gsModel writes nothing but still raises ConfigurationChanged.
            lock (generalSettingsLockObject)
            {
                if (gsModel != null)
                {
                    // ShowDashboard is persisted under the name ShowMiniMenu, which is the name
                    // the constructor and LoadGeneralSettings read it back from.
                    if (this.generalSettings.ShowDashboard != gsModel.ShowDashboard || forceWrite)
                    {
                        var set = generalSettingsAccess.GetGeneralSetting("ShowMiniMenu");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "ShowMiniMenu",
                                          Type = "Bool",
                                          Value = gsModel.ShowDashboard ? "True" : "False",
                                      };
                            generalSettingsAccess.Add(set);        
                        }
                        else
                        {
                            set.Value = gsModel.ShowDashboard ? "True" : "False";
                            generalSettingsAccess.Update(set);
                        }
                        // The field is set only after Add or Update returns, so an exception from
                        // the store propagates and leaves the in-memory value as it was.
                        this.generalSettings.ShowDashboard = gsModel.ShowDashboard;
                    }

                    if (this.generalSettings.ShowNotConnectedDevicesInDashboard != gsModel.ShowNotConnectedDevicesInDashboard || forceWrite)
                    {
                        var set = generalSettingsAccess.GetGeneralSetting("ShowNotConnectedDevicesInDashboard");
                        if (set == null)
                        {
                            set = new GeneralSetting
                            {
                                Name = "ShowNotConnectedDevicesInDashboard",
                                Type = "Bool",
                                Value = gsModel.ShowNotConnectedDevicesInDashboard ? "True" : "False",
                            };
                            generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.ShowNotConnectedDevicesInDashboard ? "True" : "False";
                            generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.ShowNotConnectedDevicesInDashboard = gsModel.ShowNotConnectedDevicesInDashboard;
                    }

                    // The value is saved as given even when configuration disables the form;
                    // LoadGeneralSettings sets it back to false in memory on the next reload in
                    // that case.
                    if (this.generalSettings.ShowProductRegistrationForm != gsModel.ShowProductRegistrationForm || forceWrite)
                    {
                        var set = generalSettingsAccess.GetGeneralSetting("ShowProductRegistrationForm");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "ShowProductRegistrationForm",
                                          Type = "Bool",
                                          Value =
                                              gsModel.ShowProductRegistrationForm
                                                  ? "True"
                                                  : "False"
                                      };
                            generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value =
                                gsModel.ShowProductRegistrationForm
                                    ? "True"
                                    : "False";
                            generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.ShowProductRegistrationForm = gsModel.ShowProductRegistrationForm;
                    }

                    if (this.generalSettings.IsDirectNpsRated != gsModel.IsDirectNpsRated || forceWrite)
                    {
                        var set = generalSettingsAccess.GetGeneralSetting("IsDirectNpsRated");
                        if (set == null)
                        {
                            set = new GeneralSetting
                            {
                                Name = "IsDirectNpsRated",
                                Type = "Bool",
                                Value = gsModel.IsDirectNpsRated ? "True" : "False",
                            };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.IsDirectNpsRated ? "True" : "False";
                            this.generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.IsDirectNpsRated = gsModel.IsDirectNpsRated;
                    }

                    // Compared with string !=, which is ordinal. A null action is stored as a null
                    // Value under Type String.
                    if (this.generalSettings.NpsDashboardAction != gsModel.NpsDashboardAction || forceWrite)
                    {
                        var set = this.generalSettingsAccess.GetGeneralSetting("NpsDashboardAction");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "NpsDashboardAction",
                                          Type = "String",
                                          Value = gsModel.NpsDashboardAction
                                      };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.NpsDashboardAction;
                            this.generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.NpsDashboardAction = gsModel.NpsDashboardAction;
                    }

                    // Timestamps are written in the O round-trip format under the invariant
                    // culture, which the constructor and LoadGeneralSettings parse back with
                    // RoundtripKind. DateTime != compares ticks and ignores Kind, so two values
                    // that differ only in Kind count as equal and are not rewritten.
                    if (this.generalSettings.NpsDashboardActionTimestamp != gsModel.NpsDashboardActionTimestamp
                        || forceWrite)
                    {
                        var set =
                            this.generalSettingsAccess.GetGeneralSetting(
                                "NpsDashboardActionTimestamp");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "NpsDashboardActionTimestamp",
                                          Type = "DateTime",
                                          Value =
                                              gsModel.NpsDashboardActionTimestamp.ToString(
                                                  "o",
                                                  CultureInfo.InvariantCulture)
                                      };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value =
                                gsModel.NpsDashboardActionTimestamp.ToString(
                                    "o",
                                    CultureInfo.InvariantCulture);
                            this.generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.NpsDashboardActionTimestamp = gsModel.NpsDashboardActionTimestamp;
                    }

                    if (this.generalSettings.AutoCheckForUpdates != gsModel.AutoCheckForUpdates || forceWrite)
                    {
                        var set = this.generalSettingsAccess.GetGeneralSetting(
                            "AutoCheckForUpdates");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "AutoCheckForUpdates",
                                          Type = "Bool",
                                          Value =
                                              gsModel.AutoCheckForUpdates ? "True" : "False"
                                      };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.AutoCheckForUpdates ? "True" : "False";
                            this.generalSettingsAccess.Update(set);
                        }
                        this.generalSettings.AutoCheckForUpdates = gsModel.AutoCheckForUpdates;
                    }

                    if (this.generalSettings.EnablePresence != gsModel.EnablePresence || forceWrite)
                    {
                        var set = this.generalSettingsAccess.GetGeneralSetting("Presence");
                        if (set == null)
                        {
                            set = new GeneralSetting { Name = "Presence", Type = "Bool", Value = gsModel.EnablePresence ? "True" : "False" };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.EnablePresence ? "True" : "False";
                            this.generalSettingsAccess.Update(set);
                        }

                        this.generalSettings.EnablePresence = gsModel.EnablePresence;
                    }

                    // A null IntroShownForVersion is never written, even when forced. Version's !=
                    // operator compares component values, so an equal version held in a different
                    // object is skipped.
                    if(gsModel.IntroShownForVersion != null && (this.generalSettings.IntroShownForVersion != gsModel.IntroShownForVersion || forceWrite))
                    {
                        var set = this.generalSettingsAccess.GetGeneralSetting("IntroShownForVersion");
                        if (set == null)
                        {
                            set = new GeneralSetting
                                      {
                                          Name = "IntroShownForVersion",
                                          Type = "Version",
                                          Value = gsModel.IntroShownForVersion.ToString()
                                      };
                            this.generalSettingsAccess.Add(set);
                        }
                        else
                        {
                            set.Value = gsModel.IntroShownForVersion.ToString();
                            this.generalSettingsAccess.Update(set);
                        }

                        this.generalSettings.IntroShownForVersion = gsModel.IntroShownForVersion;
                    }
                }
            }

            // Raised after the lock is released, here unlike in LoadGeneralSettings, and raised
            // even when no setting was written.
            this.ConfigurationChanged?.Invoke();
        }

        /// <summary>
        /// Add a new cached device.
        /// </summary>
        /// <param name="model">The device to add to the cache.</param>
        public void AddCachedDevice(CachedDeviceModel model)
        {
            // Add goes through CreateOrUpdateCachedDeviceFromModel, so if the serial number is
            // already cached, that existing entity is refreshed from the model and the same entity
            // is passed to Add.
            lock (cachedDevicesLockObject)
            {
                CachedDevice deviceToAdd = CreateOrUpdateCachedDeviceFromModel(model);
                cachedDevices.Add(deviceToAdd);
            }
        }

        /// <summary>
        /// Returns a cached device if one is cached for the given serial number.
        /// </summary>
        /// <param name="serialNumber">The serial number of the device to find in the cache.</param>
        /// <returns>A Cached device model, or null.</returns>
        public CachedDeviceModel GetCachedDeviceModel(string serialNumber)
        {
            CachedDeviceModel model;
            lock (cachedDevicesLockObject)
            {
                // Returns null when nothing is cached under the serial number. The lookup and the
                // model building both run under cachedDevicesLockObject.
                var cachedDevice = cachedDevices.GetCachedDevice(serialNumber);
                if (cachedDevice == null)
                {
                    return null;
                }

                // First create a basic model, i.e. without the pairing list included
                model = CreateBasicCachedDeviceModel(cachedDevice);

                // Add the pairing list content if include
                if (cachedDevice.PairingList != null)
                {
                    // Only one level of pairing is copied: each paired device becomes a basic
                    // model without its own pairing list.
                    foreach (var deviceInPairingList in cachedDevice.PairingList)
                    {
                        model.PairingList.Add(CreateBasicCachedDeviceModel(deviceInPairingList));
                    }
                }
            }

            // The model is returned after the lock is released and is made of new model objects
            // built by CreateBasicCachedDeviceModel.
            return model;
        }

        /// <summary>
        /// Updates the parameters listed in the datamodel in the cached device.
        /// </summary>
        /// <param name="model">The updated product to store. Needs to have a valid serial number.</param>
        public void UpdateCachedDevice(CachedDeviceModel model)
        {
            lock (cachedDevicesLockObject)
            {
                // The serial number selects the entity to update. A serial number that is not
                // cached yields a new entity, and that new entity is what is passed to Update.
                CachedDevice deviceToUpdate = CreateOrUpdateCachedDeviceFromModel(model);
                cachedDevices.Update(deviceToUpdate);
            }            
        }

        /// <summary>
        /// Deletes a Cached Device from the database.
        /// </summary>
        /// <param name="cachedDevice">The device to delete.</param>
        public void DeleteCachedDevice(CachedDeviceModel cachedDevice)
        {
            lock (cachedDevicesLockObject)
            {
                // Only the serial number is used, so the other fields of the model play no part in
                // the delete.
                cachedDevices.DeleteCachedDevice(cachedDevice.SerialNumber);
            }
        }

        /// <summary>
        /// Provide a list of all cached devices.
        /// </summary>
        /// <returns>All the cached devices.</returns>
        public IList<CachedDeviceModel> GetAllCachedDeviceModels()
        {
            // Each entity is mapped with its pairing list one level deep, and the list is returned
            // after the lock is released. An empty cache gives an empty list rather than null.
            List<CachedDeviceModel> cachedDevicesList = new List<CachedDeviceModel>();
            lock (cachedDevicesLockObject)
            {
                foreach (var cDevice in cachedDevices.GetAll())
                {
                    CachedDeviceModel model = CreateBasicCachedDeviceModel(cDevice);
                    AddPairingListContentToModel(ref model, cDevice);
                    cachedDevicesList.Add(model);
                }
            }

            return cachedDevicesList;
        }

        /// <summary>
        /// Load the information about latest available application update into the configuration. 
        /// </summary>
        internal void LoadApplicationUpdateInfo()
        {
            lock (generalSettingsLockObject)
            {
                // needsSave records whether this load corrected IsUpdateAvailable, so that
                // correction is written back to storage at the end.
                bool needsSave = false;

                var updateAvailableSetting = generalSettingsAccess.GetGeneralSetting("DirectUpdateAvailable");
                // IsUpdateAvailable keeps its current value when no entry exists. The URL, version
                // and last-check fields below are reset to null when their entries are missing or
                // unparsable.
                if (updateAvailableSetting != null)
                {
                    DirectUpdateInfo.IsUpdateAvailable = updateAvailableSetting.Value == "True";
                }

                var downloadUrlSetting = generalSettingsAccess.GetGeneralSetting("DirectDownloadUrl");
                Uri downloadUrl = null;
                if (downloadUrlSetting != null && downloadUrlSetting.Value != null)
                {
                    try
                    {
                        // A relative or malformed string makes the Uri constructor throw; the
                        // error is logged and DownloadUrl becomes null.
                        downloadUrl = new Uri(downloadUrlSetting.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex download URL.");
                        Logger.Write(ex.Message);
                    }
                }

                DirectUpdateInfo.DownloadUrl = downloadUrl;

                var latestVersionSetting = generalSettingsAccess.GetGeneralSetting("DirectLatestVersion");
                Version latestVersion = null;
                if (latestVersionSetting != null && latestVersionSetting.Value != null)
                {
                    try
                    {
                        latestVersion = new Version(latestVersionSetting.Value);

                        // The latest available version cannot be higher than the current version
                        if (latestVersion.CompareTo(ProductVersion) <= 0)
                        {
                            DirectUpdateInfo.IsUpdateAvailable = false;
                            needsSave = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex latest version");
                        Logger.Write(ex.Message);
                    }
                }

                DirectUpdateInfo.LatestVersion = latestVersion;

                var releaseNoteSetting = generalSettingsAccess.GetGeneralSetting("DirectReleaseNoteUrl");
                Uri releaseNoteUrl = null;
                if (releaseNoteSetting != null && releaseNoteSetting.Value != null)
                {
                    try
                    {
                        releaseNoteUrl = new Uri(releaseNoteSetting.Value);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create RalmeVex release note URL.");
                        Logger.Write(ex.Message);
                    }
                }

                DirectUpdateInfo.ReleaseNoteUrl = releaseNoteUrl;

                GeneralSetting lastCheckSetting = generalSettingsAccess.GetGeneralSetting("LastUpdateCheckUTC");
                DateTime? lastCheckUtc = null;
                if (lastCheckSetting != null && lastCheckSetting.Value != null)
                {
                    try
                    {
                        // A stored value in an unexpected format is logged and leaves LastCheckUtc
                        // null instead of failing the load.
                        lastCheckUtc = DateTime.Parse(lastCheckSetting.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Configuration: Unable to create last check DateTime");
                        Logger.Write(ex.Message);
                    }
                }

                DirectUpdateInfo.LastCheckUtc = lastCheckUtc;

                if (needsSave)
                {
                    // Monitor locks are re-entrant, so calling a method that locks
                    // generalSettingsLockObject again on this thread does not block. The write is
                    // forced, as the model compared with itself shows no change.
                    this.SaveDirectUpdateInfo(DirectUpdateInfo, true);
                }
            }


            // DirectUpdateInfoChanged fires after the lock is released on every load, whether or
            // not anything changed. When needsSave was set, it has already fired once more from
            // inside SaveDirectUpdateInfo.
            if (DirectUpdateInfoChanged != null)
            {
                DirectUpdateInfoChanged();
            }
        }

        /// <summary>
        /// Saves all information about the latest applicaton update in the configuration.
        /// </summary>
        /// <param name="updateInfoModel">The new update info model.</param>
        public void SaveDirectUpdateInfo(DirectUpdateInfoModel updateInfoModel)
        {
            // Unforced, so each field is written only if it differs from DirectUpdateInfo.
            this.SaveDirectUpdateInfo(updateInfoModel, false);
        }

        /// <summary>
        /// Saves all information about the latest applicaton update in the configuration.
        /// </summary>
        /// <param name="updateInfoModel">The new update info model.</param>
        /// <param name="forceWrite">Force a write to the database.</param>
        private void SaveDirectUpdateInfo(DirectUpdateInfoModel updateInfoModel, bool forceWrite)
        {
            // Each field follows the same pattern as SaveGeneralSettings: compare with
            // DirectUpdateInfo, write the entry by name when the value differs or the write is
            // forced, then copy the value into DirectUpdateInfo. updateInfoModel must not be null.
            // When the argument is DirectUpdateInfo itself, every comparison is equal and only
            // forceWrite causes writes.
            lock (generalSettingsLockObject)
            {
                // Uri's != operator compares URIs by value, so an equal URL in a new Uri object is
                // not rewritten. A null URL is stored as a null Value, which
                // LoadApplicationUpdateInfo reads back as null.
                if (updateInfoModel.DownloadUrl != DirectUpdateInfo.DownloadUrl || forceWrite)
                {
                    GeneralSetting downloadUrlSetting = generalSettingsAccess.GetGeneralSetting("DirectDownloadUrl");
                    if (downloadUrlSetting == null)
                    {
                        downloadUrlSetting = new GeneralSetting
                                                 {
                                                     Name = "DirectDownloadUrl",
                                                     Type = "Url",
                                                     Value =
                                                         updateInfoModel.DownloadUrl == null
                                                             ? null
                                                             : updateInfoModel.DownloadUrl.ToString()
                                                 };

                        generalSettingsAccess.Add(downloadUrlSetting);
                    }
                    else
                    {
                        downloadUrlSetting.Value = updateInfoModel.DownloadUrl == null
                                                       ? null
                                                       : updateInfoModel.DownloadUrl.ToString();
                        generalSettingsAccess.Update(downloadUrlSetting);
                    }

                    DirectUpdateInfo.DownloadUrl = updateInfoModel.DownloadUrl;
                }

                if (updateInfoModel.IsUpdateAvailable != DirectUpdateInfo.IsUpdateAvailable || forceWrite)
                {
                    GeneralSetting updateAvailableSetting = generalSettingsAccess.GetGeneralSetting("DirectUpdateAvailable");
                    if (updateAvailableSetting == null)
                    {
                        updateAvailableSetting = new GeneralSetting()
                                                      {
                                                          Name = "DirectUpdateAvailable",
                                                          Type = "Bool",
                                                          Value = updateInfoModel.IsUpdateAvailable.ToString(),
                                                      };
                        generalSettingsAccess.Add(updateAvailableSetting);
                    }
                    else
                    {
                        // IsUpdateAvailable.ToString gives True or False, matching the exact True
                        // test used when the value is read back.
                        updateAvailableSetting.Value = updateInfoModel.IsUpdateAvailable.ToString();
                        generalSettingsAccess.Update(updateAvailableSetting);
                    }

                    DirectUpdateInfo.IsUpdateAvailable = updateInfoModel.IsUpdateAvailable;
                }

                if (updateInfoModel.ReleaseNoteUrl != DirectUpdateInfo.ReleaseNoteUrl || forceWrite)
                {
                    GeneralSetting releaseNoteSetting = generalSettingsAccess.GetGeneralSetting("DirectReleaseNoteUrl");
                    if (releaseNoteSetting == null)
                    {
                        releaseNoteSetting = new GeneralSetting
                                                 {
                                                     Name = "DirectReleaseNoteUrl",
                                                     Type = "Url",
                                                     Value =
                                                         updateInfoModel.ReleaseNoteUrl == null
                                                             ? null
                                                             : updateInfoModel.ReleaseNoteUrl.ToString()
                                                 };

                        generalSettingsAccess.Add(releaseNoteSetting);
                    }
                    else
                    {
                        releaseNoteSetting.Value = updateInfoModel.ReleaseNoteUrl == null
                                                       ? null
                                                       : updateInfoModel.ReleaseNoteUrl.ToString();
                        generalSettingsAccess.Update(releaseNoteSetting);
                    }

                    DirectUpdateInfo.ReleaseNoteUrl = updateInfoModel.ReleaseNoteUrl;
                }

                if ((updateInfoModel.LatestVersion != null && DirectUpdateInfo.LatestVersion != null
                    || (updateInfoModel.LatestVersion != null && !updateInfoModel.LatestVersion.Equals(DirectUpdateInfo.LatestVersion))
                    || (updateInfoModel.LatestVersion == null && DirectUpdateInfo.LatestVersion != null))
                    || forceWrite)
                {
                    GeneralSetting latestVersionSetting = generalSettingsAccess.GetGeneralSetting("DirectLatestVersion");
                    if (latestVersionSetting == null)
                    {
                        latestVersionSetting = new GeneralSetting
                                                   {
                                                       Name = "DirectLatestVersion",
                                                       Type = "Version",
                                                       Value =
                                                           updateInfoModel.LatestVersion == null
                                                               ? null
                                                               : updateInfoModel.LatestVersion.ToString()
                                                   };

                        generalSettingsAccess.Add(latestVersionSetting);
                    }
                    else
                    {
                        latestVersionSetting.Value = updateInfoModel.LatestVersion == null
                                                         ? null
                                                         : updateInfoModel.LatestVersion.ToString();

                        generalSettingsAccess.Update(latestVersionSetting);
                    }

                    DirectUpdateInfo.LatestVersion = updateInfoModel.LatestVersion;
                }

                if (updateInfoModel.LastCheckUtc != DirectUpdateInfo.LastCheckUtc || forceWrite)
                {
                    GeneralSetting lastCheckUtcSetting = generalSettingsAccess.GetGeneralSetting("LastUpdateCheckUTC");
                    if (lastCheckUtcSetting == null)
                    {
                        lastCheckUtcSetting = new GeneralSetting
                                                  {
                                                      Name = "LastUpdateCheckUTC",
                                                      Type = "DateTime",
                                                      Value = updateInfoModel.LastCheckUtc == null ? null : updateInfoModel.LastCheckUtc.Value.ToString("O")
                                                  };

                        generalSettingsAccess.Add(lastCheckUtcSetting);
                    }
                    else
                    {
                        // The O format is culture-independent, so no culture argument is needed,
                        // and null clears the stored Value. The nullable != is lifted, so null
                        // against a value counts as a change.
                        lastCheckUtcSetting.Value = updateInfoModel.LastCheckUtc == null ? null : updateInfoModel.LastCheckUtc.Value.ToString("O");
                        generalSettingsAccess.Update(lastCheckUtcSetting);
                    }

                    DirectUpdateInfo.LastCheckUtc = updateInfoModel.LastCheckUtc;
                }
            }

            // Raised after the lock is released, once per call, even when no field changed.
            if (DirectUpdateInfoChanged != null)
            {
                DirectUpdateInfoChanged();
            }
        }

        /// <summary>
        /// Add a new device to the cached devices.
        /// </summary>
        /// <param name="cachedDevice">The device to add to cached devices.</param>
        private void OnDeviceAdded(CachedDevice cachedDevice)
        {
            CachedDeviceModel model;
            // The model is built under the cache lock and the event is raised after it, so
            // handlers run with the lock released.
            lock (cachedDevicesLockObject)
            {
                model = CreateBasicCachedDeviceModel(cachedDevice);
                AddPairingListContentToModel(ref model, cachedDevice);
            }


            if (CachedDeviceAdded != null)
            {
                CachedDeviceAdded(model);
            }
        }

        /// <summary>
        /// Delete a device from the cached devices.
        /// </summary>
        /// <param name="cachedDevice">The device to delete from cached devices.</param>
        private void OnDeviceDeleted(CachedDevice cachedDevice)
        {
            CachedDeviceModel model;
            lock (cachedDevicesLockObject)
            {
                // Built the same way as in OnDeviceAdded, from the entity passed with the delete
                // event, including its pairing list.
                model = CreateBasicCachedDeviceModel(cachedDevice);
                AddPairingListContentToModel(ref model, cachedDevice);
            }

            if (CachedDeviceDeleted != null)
            {
                CachedDeviceDeleted(model);
            }
        }

        /// <summary>
        /// Update a device in the cached devices.
        /// </summary>
        /// <param name="cachedDevice">The device to update in the cached devices.</param>
        private void OnDeviceUpdated(CachedDevice cachedDevice)
        {
            CachedDeviceModel model;
            lock (cachedDevicesLockObject)
            {
                // Same conversion as the other handlers; CachedDeviceUpdated receives the entity's
                // state as passed with the event.
                model = CreateBasicCachedDeviceModel(cachedDevice);
                AddPairingListContentToModel(ref model, cachedDevice);
            }

            if (CachedDeviceUpdated != null)
            {
                CachedDeviceUpdated(model);
            }
        }

        /// <summary>
        /// Create or update a cached device from a cached device model.
        /// </summary>
        /// <param name="model">The model to transform to a cached device.</param>
        /// <returns>A cached device from a cached device model.</returns>
        private CachedDevice CreateOrUpdateCachedDeviceFromModel(CachedDeviceModel model)
        {
            // Looks the serial number up first so an existing entity is reused. Otherwise a new
            // one is made from the serial number and product name; neither is assigned below, so
            // an existing entry keeps its ProductName.
            CachedDevice cachedDevice = cachedDevices.GetCachedDevice(model.SerialNumber) ?? new CachedDevice(model.SerialNumber, model.ProductName);

            cachedDevice.CustomName = model.CustomName;
            cachedDevice.AudioName = model.AudioName;
            cachedDevice.FirmwareVersion = model.FirmwareVersion;
            cachedDevice.LatestFirmwareVersion = model.LatestFirmwareVersion;
            cachedDevice.LatestFirmwareVersionReleaseNoteUrl = model.LatestFirmwareVersionReleaseNoteUrl;
            cachedDevice.SupportsFirmwareVersion = model.SupportsFirmwareVersion;
            cachedDevice.IsNpsRated = model.IsNpsRated;
            cachedDevice.IsUpdateAvailable = model.IsUpdateAvailable;

            // Default values checking as LastDateConnected and LastDateUsbDisconnected should never be unspecified. 
            if (model.LastDateConnected < new DateTime(2000, 1, 1))
            {
                // A model date before the cutoff, such as default(DateTime) from a model whose
                // date was never set, is replaced by the current local time and logged, so the
                // stored entity never carries the unset value.
                cachedDevice.LastDateConnected = DateTime.Now;
                Logger.Write($"Configuration: Unexpected value for LastDateConnected = {model.LastDateConnected} for {model.ProductName}");
            }
            else
            {
                cachedDevice.LastDateConnected = model.LastDateConnected;
            }

            // The USB disconnect date is checked on its own, so one date can be replaced while the
            // other is kept.
            if (model.LastDateUsbDisconnected < new DateTime(2000, 1, 1))
            {
                cachedDevice.LastDateUsbDisconnected = DateTime.Now;
                Logger.Write($"Configuration: Unexpected value for LastDateUsbDisconnected = {model.LastDateUsbDisconnected} for {model.ProductName}");
            }
            else
            {
                cachedDevice.LastDateUsbDisconnected = model.LastDateUsbDisconnected;
            }

            cachedDevice.MajorType = model.MajorType;
            cachedDevice.SubType = model.SubType;
            cachedDevice.ProductId = model.ProductId;
            cachedDevice.ProductTypeId = model.ProductTypeId;
            cachedDevice.VendorId = model.VendorId;

            // A non-empty model list replaces the stored pairing list entirely. An empty one
            // clears the list and sets it to null, so no pairing is represented by null.
            // model.PairingList itself must not be null.
            if (model.PairingList.Count > 0)
            {
                if (cachedDevice.PairingList == null)
                {
                    cachedDevice.PairingList = new Collection<CachedDevice>();
                }
                else
                {
                    cachedDevice.PairingList.Clear();
                }

                foreach (var deviceInModelPairingList in model.PairingList)
                {
                    // Paired devices are resolved by serial number from the cache. Serial numbers
                    // that are not cached are dropped without logging, so the saved list can be
                    // shorter than the model's.
                    var deviceFromDatabase = cachedDevices.GetCachedDevice(deviceInModelPairingList.SerialNumber);
                    if (deviceFromDatabase != null)
                    {
                        cachedDevice.PairingList.Add(deviceFromDatabase);
                    }
                }
            }
            else
            {
                if (cachedDevice.PairingList != null)
                {
                    cachedDevice.PairingList.Clear();
                    cachedDevice.PairingList = null;
                }
            }

            return cachedDevice;
        }

        /// <summary>
        /// Help method for copying the pairing list of a cached device to a model cached device.
        /// </summary>
        /// <param name="model">The cached device model to add pairing list to.</param>
        /// <param name="cachedDevice">The cached device to retrieve pairing list from.</param>
        private static void AddPairingListContentToModel(ref CachedDeviceModel model, CachedDevice cachedDevice)
        {
            // Add the pairing list content if included
            if (cachedDevice.PairingList != null && cachedDevice.PairingList.Count > 0)
            {
                // Each paired entity becomes a basic model, so pairing stays one level deep.
                // Entries are appended to whatever the model's list already holds.
                foreach (var deviceInPairingList in cachedDevice.PairingList)
                {
                    model.PairingList.Add(CreateBasicCachedDeviceModel(deviceInPairingList));
                }
            }
            else
            {
                // With no stored pairing, any entries already in the model's list are removed so
                // the model matches the entity.
                model.PairingList.Clear();
            }
        }

        /// <summary>
        /// Creates a basic device model without the pairing list included.
        /// </summary>
        /// <param name="cachedDevice">The device to retrieve properties from.</param>
        /// <returns>A cached device model basic properties.</returns>
        private static CachedDeviceModel CreateBasicCachedDeviceModel(CachedDevice cachedDevice)
        {
            // Copies the scalar fields one to one, including DateCreated and ProductName, which
            // CreateOrUpdateCachedDeviceFromModel never writes back to an existing entity.
            // PairingList is not set here.
            return new CachedDeviceModel
                   {
                       CustomName = cachedDevice.CustomName,
                       AudioName = cachedDevice.AudioName,
                       DateCreated = cachedDevice.DateCreated,
                       FirmwareVersion = cachedDevice.FirmwareVersion,
                       LatestFirmwareVersion = cachedDevice.LatestFirmwareVersion,
                       LastDateConnected = cachedDevice.LastDateConnected,
                       LastDateUsbDisconnected = cachedDevice.LastDateUsbDisconnected,
                       LatestFirmwareVersionReleaseNoteUrl = cachedDevice.LatestFirmwareVersionReleaseNoteUrl,
                       MajorType = cachedDevice.MajorType,
                       ProductId = cachedDevice.ProductId,
                       ProductTypeId = cachedDevice.ProductTypeId,
                       ProductName = cachedDevice.ProductName,
                       SerialNumber = cachedDevice.SerialNumber,
                       SubType = cachedDevice.SubType,
                       SupportsFirmwareVersion = cachedDevice.SupportsFirmwareVersion,
                       IsNpsRated = cachedDevice.IsNpsRated,
                       IsUpdateAvailable = cachedDevice.IsUpdateAvailable,
                       VendorId = cachedDevice.VendorId
                   };
        }

        #endregion // Public Methods
    }
}
