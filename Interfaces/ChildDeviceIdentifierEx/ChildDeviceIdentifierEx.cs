using System.Collections.Generic;
using DevicePluginInterface;

namespace ChildDeviceIdentifierEx
{
    /// <summary>
    /// A child device identifier that also lists the top-level collections of the parent dongle.
    /// </summary>
    public class ChildDeviceIdentifierEx : ChildDeviceIdentifier
    {
        public ChildDeviceIdentifierEx()
        {
            this.ParentDeviceTopLevelCollections = new List<TopLevelCollection>();
        }

        public IList<TopLevelCollection> ParentDeviceTopLevelCollections { get; private set; }
    }
}
