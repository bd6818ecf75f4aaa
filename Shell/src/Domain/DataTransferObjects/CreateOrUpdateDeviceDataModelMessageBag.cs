/*
 * Carries one DeviceDataModel, which stays null until the sender assigns it.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Model.DomainService;

    [ExcludeFromCodeCoverage]
    public class CreateOrUpdateDeviceDataModelMessageBag
    {
        public DeviceDataModel DeviceDataModel { get; set; }
    }
}
