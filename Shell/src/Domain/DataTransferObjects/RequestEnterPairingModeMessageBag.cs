/*
 * Carries a single integer Id, which is zero when left unset.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestEnterPairingModeMessageBag
    {
        public int Id { get; set; }
    }
}
