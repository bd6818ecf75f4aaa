/*
 * Event signature that passes the raising integration part together with the new value.
 */
namespace SoftphoneIntegrationPartInterface
{
    public delegate void ChangedHandler<T>(ISoftphoneIntegrationPart sender, T value);
}
