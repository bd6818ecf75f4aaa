/*
 * Carries one ErrorItem; because the constructor creates it, a receiver can read Error without a
 * null check unless a sender sets it to null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class ReportStartDirectUpdateProcedureErrorMessageBag
    {
        public ReportStartDirectUpdateProcedureErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public ErrorItem Error { get; set; }
    }
}
