/*
 * Carries two serial-number strings, TargetDeviceSerialNumber and BleDongleSerialNumber, both null
 * until assigned.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestDeletePairingListRecordMessageBag
    {
        public string TargetDeviceSerialNumber { get; set; }

        public string BleDongleSerialNumber { get; set; }
    }
}
