/*
 * Carries an integer Progress and the flags CloseDialog and IsCancelEnabled; when unset they are
 * zero and false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class ReportApplyProgressMessageBag
    {
        public bool CloseDialog { get; set; }

        public int Progress { get; set; }

        public bool IsCancelEnabled { get; set; }
    }
}
