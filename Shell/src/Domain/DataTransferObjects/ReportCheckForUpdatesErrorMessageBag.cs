/*
 * Carries one ErrorItem; the constructor assigns a new one, so Error is non-null unless a sender
 * sets it to null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class ReportCheckForUpdatesErrorMessageBag
    {
        public ReportCheckForUpdatesErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
