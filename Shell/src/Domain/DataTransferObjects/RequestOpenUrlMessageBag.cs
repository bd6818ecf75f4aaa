/*
 * Carries one Url string, which is null until a sender assigns it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestOpenUrlMessageBag
    {
        public string Url { get; set; }
    }
}
