/*
 * Carries a list of ErrorItem values; the constructor starts it empty, so it can be enumerated
 * without a null check unless a sender replaces it with null.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Types;

    [ExcludeFromCodeCoverage]
    public class ReportErrorsMessageBag
    {
        public ReportErrorsMessageBag()
        {
            Errors = new List<ErrorItem>();
        }

        public List<ErrorItem> Errors { get; set; }
    }
}
