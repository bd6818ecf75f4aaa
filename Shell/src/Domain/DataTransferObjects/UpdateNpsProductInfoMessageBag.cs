/*
 * Carries a list of NpsDeviceInfoDataModel items and one NpsDirectInfoDataModel, which stays null
 * until it is assigned.
 */
namespace Shell.Domain.DataTransferObjects
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Shell.Domain.Model.NpsService;

    [ExcludeFromCodeCoverage]
    public class UpdateNpsProductInfoMessageBag
    {
        public UpdateNpsProductInfoMessageBag()
        {
            NpsDeviceInfo = new List<NpsDeviceInfoDataModel>();
        }

        /// <summary>
        /// The setter is private, so senders add to the list the constructor created rather than
        /// replacing it.
        /// </summary>
        public List<NpsDeviceInfoDataModel> NpsDeviceInfo { get; private set; }

        public NpsDirectInfoDataModel NpsDirectInfo { get; set; }
    }
}
