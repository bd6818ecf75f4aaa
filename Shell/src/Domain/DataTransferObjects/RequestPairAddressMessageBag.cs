/*
 * Carries an integer Id, a BleDongleSerialNumber, a TargetBluetoothAddress and an IsBlePairing
 * flag; when unset these are zero, null, null and false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestPairAddressMessageBag
    {
        public int Id { get; set; }

        public string BleDongleSerialNumber { get; set; }

        public string TargetBluetoothAddress { get; set; }

        public bool IsBlePairing { get; set; }
    }
}
