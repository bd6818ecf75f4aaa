/*
 * Carries one ErrorItem; the constructor fills it with a new instance, so it is not null by
 * default.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class ReportGeneralSettingsWriteErrorMessageBag
    {
        public ReportGeneralSettingsWriteErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
