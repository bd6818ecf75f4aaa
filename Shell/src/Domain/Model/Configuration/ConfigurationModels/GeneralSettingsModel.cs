/*
 * Holds general application settings and copies them through ICloneable: the copy starts as a
 * member-wise copy, and then its string, timestamp and version members are rebuilt.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.ConfigurationModels
{
    [ExcludeFromCodeCoverage]
    public class GeneralSettingsModel : ICloneable
    {
        public bool ShowDashboard { get; set; }
        public bool ShowNotConnectedDevicesInDashboard { get; set; }
        public bool ShowProductRegistrationForm { get; set; }
        public bool IsDirectNpsRated { get; set; }
        public bool AutoCheckForUpdates { get; set; }
        public bool EnablePresence { get; set; }
        public string NpsDashboardAction { get; set; }
        public DateTime NpsDashboardActionTimestamp { get; set; }
        public Version IntroShownForVersion { get; set; }

        public object Clone()
        {
            GeneralSettingsModel copy = (GeneralSettingsModel)this.MemberwiseClone();

            // Manually deep copy objects
            copy.NpsDashboardAction = (this.NpsDashboardAction != null) ? String.Copy(this.NpsDashboardAction) : null;
            DateTime dateTime = this.NpsDashboardActionTimestamp;
            // Rebuilding from Ticks and Kind keeps both the instant and whether the value is UTC,
            // local or unspecified.
            copy.NpsDashboardActionTimestamp = new DateTime(dateTime.Ticks, dateTime.Kind);
            Version version = this.IntroShownForVersion;
            // Clone keeps a two- or three-part version as it is.
            copy.IntroShownForVersion = (version != null) ? (Version)version.Clone() : new Version(0, 0, 0, 1);

            return copy;
        }
    }
}
