// Stand-in for the maker's headset telephony API (FenlarioTelephonyApi): opens the telephony
// top-level collection (usage page 0x0B) of a simulated device plugged in through
// FenlarioHidDevice.SimulatedDevices.
using System;
using System.Linq;
using FenlarioHidDevice;
using UsbDeviceInfo;

namespace FenlarioTelephonyApi
{
    /// <summary>
    /// Opens a telephony handle on a device in SimulatedDevices, looked up at the path of the first
    /// top-level collection with usage page 0x0B, and returns null when there is no such collection
    /// or device. All handles of one device share its TelephonyStates, so an indicator set through
    /// one is seen by all. At most one handle holds the lock at a time. Dispose releases the lock
    /// and stops forwarding button presses and state reports as events.
    /// </summary>
    public static class TelephonyDeviceFactory
    {
        public const int TelephonyUsagePage = 0x0B;

        /// <summary>
        /// The telephony device of the given USB device, or null when it has no telephony
        /// collection or no device answers at its path.
        /// </summary>
        public static ITelephonyDevice CreateInstance(UsbHidDeviceInfo deviceInfo)
        {
            var telephonyCollection = deviceInfo.TopLevelCollections.FirstOrDefault(tlc => tlc.MainUsagePage == TelephonyUsagePage);
            if (telephonyCollection == null)
                return null;

            var device = SimulatedDevices.Find(telephonyCollection.DevicePath);
            if (device == null)
                return null;

            return new TelephonyDevice(device, telephonyCollection.DevicePath, deviceInfo.DeviceInstanceId);
        }

        private class TelephonyDevice : ITelephonyDevice
        {
            private readonly SimulatedDevice device;
            private readonly TelephonyStates states;

            public TelephonyDevice(SimulatedDevice device, string usbDevicePath, string deviceInstanceId)
            {
                this.device = device;
                this.states = TelephonyStates.Of(device);
                this.UsbDevicePath = usbDevicePath;
                this.DeviceInstanceId = deviceInstanceId;
                this.states.ButtonPressed += this.OnButtonPressed;
                this.states.StateReported += this.OnStateReported;
            }

            public event EventHandler<ButtonInputEventArgs> ButtonInput;

            public event EventHandler<StateChangeEventArgs> StateChanged;

            public string Name
            {
                get { return this.device.ProductName; }
            }

            public string UsbDevicePath { get; private set; }

            public Version FirmwareVersion
            {
                get
                {
                    Version version;
                    return Version.TryParse(this.device.FirmwareVersion, out version) ? version : null;
                }
            }

            public string DeviceInstanceId { get; private set; }

            public bool IsLocked
            {
                get { return this.states.LockOwner == this; }
            }

            public bool IsLineBusy
            {
                get { return this.states.LineBusy; }
            }

            public bool IsCallerIdSupported
            {
                get { return this.states.CallerIdSupported; }
            }

            public bool IsCallOnHoldSupported
            {
                get { return this.states.CallOnHoldSupported; }
            }

            public bool IsSetBusylightSupported
            {
                get { return this.states.BusylightSupported; }
            }

            public bool Lock()
            {
                lock (this.states)
                {
                    if (this.states.LockOwner != null && this.states.LockOwner != this)
                        return false;
                    this.states.LockOwner = this;
                    return true;
                }
            }

            public void Unlock()
            {
                lock (this.states)
                {
                    if (this.states.LockOwner == this)
                        this.states.LockOwner = null;
                }
            }

            public void SetHookState(bool offHook)
            {
                this.states.OffHook = offHook;
            }

            public void SetRinger(bool ring, bool silent = false)
            {
                this.states.Ringer = ring;
                this.states.RingerSilent = ring && silent;
            }

            public void SetMicrophoneMuted(bool muted)
            {
                this.states.Muted = muted;
            }

            public void SetCallOnHold(bool onHold)
            {
                this.states.OnHold = onHold;
            }

            public void SetCallerId(string callerId)
            {
                this.states.CallerId = callerId;
            }

            public void SetBusylightState(bool on)
            {
                this.states.Busylight = on;
            }

            public string GetPhoneNumber(PhoneNumberId id)
            {
                string number;
                return this.states.PhoneNumbers.TryGetValue(id, out number) ? number : null;
            }

            public void Dispose()
            {
                this.states.ButtonPressed -= this.OnButtonPressed;
                this.states.StateReported -= this.OnStateReported;
                this.Unlock();
            }

            private void OnButtonPressed(ButtonId button, bool? value)
            {
                this.ButtonInput?.Invoke(this, new ButtonInputEventArgs(button, value));
            }

            private void OnStateReported(StateId state, bool value)
            {
                this.StateChanged?.Invoke(this, new StateChangeEventArgs(state, value));
            }
        }
    }
}
