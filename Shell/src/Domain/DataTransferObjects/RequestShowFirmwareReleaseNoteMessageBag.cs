/*
 * Carries one integer DeviceId, which is zero when the sender leaves it unset.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RequestShowFirmwareReleaseNoteMessageBag
    {
        public int DeviceId { get; set; }
    }
}
