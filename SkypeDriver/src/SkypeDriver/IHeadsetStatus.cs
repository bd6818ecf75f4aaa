namespace SkypeDriver
{
    /// <summary>
    /// Told by the headset provider which headsets are selected for call control and audio.
    /// </summary>
    interface IHeadsetStatus
    {
        void AudioDeviceChanged(string name);

        void CallControlDeviceChanged(string usbDevicePath, string deviceName);

        void HeadsetStatusChanged(bool ok, string message, string usbDevicePath = null, string deviceName = null);
    }
}
