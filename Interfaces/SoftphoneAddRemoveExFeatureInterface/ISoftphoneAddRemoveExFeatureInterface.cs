using UsbDeviceInfo;

namespace SoftphoneAddRemoveExFeatureInterface
{
    /// <summary>
    /// Implemented by a softphone integration part that takes the whole device information of an
    /// added or removed device instead of its telephony USB paths.
    /// </summary>
    public interface ISoftphoneAddRemoveExFeatureInterface
    {
        void DeviceAdded(UsbHidDeviceInfo deviceInfo);

        void DeviceRemoved(UsbHidDeviceInfo deviceInfo);
    }
}
