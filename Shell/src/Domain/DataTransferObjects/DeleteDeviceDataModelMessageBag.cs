/*
 * Carries only an integer Id, which is zero when unset.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class DeleteDeviceDataModelMessageBag
    {
        public int Id { get; set; }
    }
}
