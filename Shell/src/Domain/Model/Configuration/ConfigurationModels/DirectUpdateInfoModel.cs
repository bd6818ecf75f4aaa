/*
 * Carries the result of an update check: whether a newer version exists, where to download it and
 * read its release notes, and when the last check ran (null if never set).
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.ConfigurationModels
{
    [ExcludeFromCodeCoverage()]
    public class DirectUpdateInfoModel
    {
        public Boolean IsUpdateAvailable { get; set; }
        public Version LatestVersion { get; set; }
        public Uri DownloadUrl { get; set; }
        public Uri ReleaseNoteUrl { get; set; }
        public DateTime? LastCheckUtc { get; set; }

    }
}
