/*
 * Carries a DeviceId, a ProductName string and an IsUsbUpdateSupported flag; when unset they are
 * zero, null and false.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class ReportLaunchFwuFailedMessageBag
    {
        public int DeviceId { get; set; }

        public string ProductName { get; set; }

        public bool IsUsbUpdateSupported { get; set; }
    }
}
