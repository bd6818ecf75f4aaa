/*
 * Has no members, so only its type distinguishes an instance.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class DirectNpsRatedMessageBag
    {
    }
}
