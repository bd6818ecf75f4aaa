/*
 * Carries a BleDongleSerialNumber, a TargetBluetoothAddress and an IsBleConnection flag; the
 * strings default to null and the flag to false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestConnectAddressMessageBag
    {
        public string BleDongleSerialNumber { get; set; }

        public string TargetBluetoothAddress { get; set; }

        public bool IsBleConnection { get; set; }
    }
}
