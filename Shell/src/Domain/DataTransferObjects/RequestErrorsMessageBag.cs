/*
 * Empty class; an instance conveys only its type and no data.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestErrorsMessageBag
    {
    }
}
