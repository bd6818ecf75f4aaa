/*
 * Pairs an integer Id with an ErrorItem; Error starts as a fresh ErrorItem from the constructor,
 * while Id defaults to zero.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class ReportEndUserErrorMessageBag
    {
        public ReportEndUserErrorMessageBag()
        {
            Error = new ErrorItem();
        }

        public int Id { get; set; }

        public ErrorItem Error { get; set; }
    }
}
