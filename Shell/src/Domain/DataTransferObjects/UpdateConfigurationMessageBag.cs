/*
 * Carries the same four boolean settings and IntroShownForVersion as the configuration save
 * request, plus an XpressDeployed flag; the booleans default to false and the Version to null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class UpdateConfigurationMessageBag
    {
        public bool ShowDashboard { get; set; }

        public bool ShowNotConnectedDevicesInDashboard { get; set; }

        public bool AutoCheckForUpdates { get; set; }

        public bool EnablePresence { get; set; }

        public Version IntroShownForVersion { get; set; }

        public bool XpressDeployed { get; set; }
    }
}
