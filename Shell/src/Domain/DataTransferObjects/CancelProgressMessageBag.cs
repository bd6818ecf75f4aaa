/*
 * An empty class: only its type carries meaning when it is sent.
 */
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class CancelProgressMessageBag
    {
    }
}
