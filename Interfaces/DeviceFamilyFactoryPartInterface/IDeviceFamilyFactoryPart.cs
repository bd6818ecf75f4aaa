using System;
using DevicePluginInterface;

namespace DeviceFamilyFactoryPartInterface
{
    /// <summary>
    /// MEF contract of a device family plug-in: it tells which identifiers it accepts and creates
    /// the plugin for them.
    /// </summary>
    public interface IDeviceFamilyFactoryPart
    {
        Guid Id { get; }

        Version Version { get; }

        bool CanCreateInstance(DeviceIdentifier deviceId);

        /// <summary>
        /// Returns null when the identifier is not accepted.
        /// </summary>
        IDevicePlugin CreateInstance(DeviceIdentifier deviceId);
    }
}
