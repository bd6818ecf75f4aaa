/*
 * Carries one SerialNumber string, null unless the sender assigns it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class DeviceNpsRatedMessageBag
    {
        public string SerialNumber { get; set; }
    }
}
