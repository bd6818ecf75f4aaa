/*
 * Carries an integer Id, a SerialNumber string and an AutoPairing flag; the defaults are zero,
 * null and false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestSetAutoPairingMessageBag
    {
        public int Id { get; set; }

        public string SerialNumber { get; set; }

        public bool AutoPairing { get; set; }
    }
}
