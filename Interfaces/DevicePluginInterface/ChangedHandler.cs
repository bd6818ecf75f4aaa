/*
 * A generic event callback that passes the sending plugin and two typed values.
 */
namespace DevicePluginInterface
{
    public delegate void ChangedHandler<T1, T2>(IDevicePlugin sender, T1 value1, T2 value2);
}
