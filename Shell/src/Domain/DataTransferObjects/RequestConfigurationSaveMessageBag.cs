/*
 * Carries four boolean settings and a Version named IntroShownForVersion; if unset, the booleans
 * default to false and the Version to null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestConfigurationSaveMessageBag
    {
        public bool ShowDashboard { get; set; }

        public bool ShowNotConnectedDevicesInDashboard { get; set; }

        public bool AutoCheckForUpdates { get; set; }

        public bool EnablePresence { get; set; }

        public Version IntroShownForVersion { get; set; }
    }
}
