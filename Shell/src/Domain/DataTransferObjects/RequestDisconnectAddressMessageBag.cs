/*
 * Carries a BleDongleSerialNumber and a TargetBluetoothAddress as strings, both null unless the
 * sender sets them.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestDisconnectAddressMessageBag
    {
        public string BleDongleSerialNumber { get; set; }

        public string TargetBluetoothAddress { get; set; }
    }
}
