/*
 * Carries a sequence of SoftphoneIntegrationDataModel items; no constructor initialises it, so
 * readers see null until a sender assigns one.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Model.SoftphoneIntegrationService;

    [ExcludeFromCodeCoverage]
    public class ReportSoftphoneSettingsMessageBag
    {
        public IEnumerable<SoftphoneIntegrationDataModel> SoftphoneIntegrationModels { get; set; }
    }
}
