// Stand-in for the maker's headset telephony API (FenlarioTelephonyApi): one opened telephony
// headset.
using System;

namespace FenlarioTelephonyApi
{
    public interface ITelephonyDevice : IDisposable
    {
        event EventHandler<ButtonInputEventArgs> ButtonInput;

        event EventHandler<StateChangeEventArgs> StateChanged;

        string Name { get; }

        string UsbDevicePath { get; }

        Version FirmwareVersion { get; }

        string DeviceInstanceId { get; }

        /// <summary>
        /// True while this instance holds the device's lock.
        /// </summary>
        bool IsLocked { get; }

        bool IsLineBusy { get; }

        bool IsCallerIdSupported { get; }

        bool IsCallOnHoldSupported { get; }

        bool IsSetBusylightSupported { get; }

        /// <summary>
        /// Takes the device's lock; false when another application holds it.
        /// </summary>
        bool Lock();

        void Unlock();

        void SetHookState(bool offHook);

        void SetRinger(bool ring, bool silent = false);

        void SetMicrophoneMuted(bool muted);

        void SetCallOnHold(bool onHold);

        void SetCallerId(string callerId);

        void SetBusylightState(bool on);

        /// <summary>
        /// A phone number stored in the headset, or null when none is stored.
        /// </summary>
        string GetPhoneNumber(PhoneNumberId id);
    }
}
