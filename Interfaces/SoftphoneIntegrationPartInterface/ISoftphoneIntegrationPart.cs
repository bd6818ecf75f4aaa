using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SoftphoneIntegrationPartInterface
{
    /// <summary>
    /// A softphone integration, exported through MEF. The host starts it when its softphone is
    /// installed, hands it the telephony devices and follows its state through PropertyChanged.
    /// </summary>
    public interface ISoftphoneIntegrationPart : INotifyPropertyChanged
    {
        event ChangedHandler<Exception> ExceptionFromWorkerThread;

        Version Version { get; }

        Guid Id { get; }

        string Name { get; }

        string SoftphoneName { get; }

        bool IsLyncSoftphone { get; }

        bool IsSdkSoftphone { get; }

        int GnpPreferredSoftphoneId { get; }

        bool IsSetPresenceSupported { get; }

        bool SetPresenceEnabled { get; set; }

        bool IsStarted { get; }

        bool IsCallControlDeviceSupported { get; }

        string CallControlDevice { get; }

        bool IsAudioInputDeviceSupported { get; }

        string AudioInputDevice { get; }

        bool IsAudioOutputDeviceSupported { get; }

        string AudioOutputDevice { get; }

        Guid SoftphoneInFocus { get; set; }

        IntegrationState CurrentIntegrationState { get; }

        bool IsSoftphoneInstalled { get; }

        void Start();

        void Stop();

        void DeviceAdded(List<string> usbDevicePaths);

        void DeviceRemoved(List<string> usbDevicePaths);
    }
}
