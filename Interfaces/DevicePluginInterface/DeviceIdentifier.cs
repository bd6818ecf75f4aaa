namespace DevicePluginInterface
{
    /// <summary>
    /// Base of all identifiers handed to IDeviceFamilyFactoryPart; plugins tell them apart by type.
    /// </summary>
    public abstract class DeviceIdentifier
    {
    }
}
