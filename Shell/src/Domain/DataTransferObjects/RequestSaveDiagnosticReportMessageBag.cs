/*
 * Carries one FileName string, which stays null unless the sender sets it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSaveDiagnosticReportMessageBag
    {
        public string FileName { get; set; }
    }
}
