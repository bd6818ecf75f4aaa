// Stand-in for the headset hardware: the telephony side of a simulated device (kept in its
// SimulatedDevice.States). The indicators hold what the host last set through ITelephonyDevice;
// PressButton and ReportState are the user's and the headset's own input, handed to every open
// telephony device of the headset.
using System;
using System.Collections.Generic;
using FenlarioHidDevice;

namespace FenlarioTelephonyApi
{
    public class TelephonyStates
    {
        private const string StatesKey = "Telephony";

        private TelephonyStates()
        {
            this.CallerIdSupported = true;
            this.CallOnHoldSupported = true;
            this.BusylightSupported = true;
            this.PhoneNumbers = new Dictionary<PhoneNumberId, string>();
        }

        internal event Action<ButtonId, bool?> ButtonPressed;

        internal event Action<StateId, bool> StateReported;

        public static TelephonyStates Of(SimulatedDevice device)
        {
            lock (device.States)
            {
                object states;
                if (!device.States.TryGetValue(StatesKey, out states))
                {
                    states = new TelephonyStates();
                    device.States[StatesKey] = states;
                }
                return (TelephonyStates)states;
            }
        }

        public bool CallerIdSupported { get; set; }

        public bool CallOnHoldSupported { get; set; }

        public bool BusylightSupported { get; set; }

        public Dictionary<PhoneNumberId, string> PhoneNumbers { get; private set; }

        public bool IsLocked
        {
            get { return this.LockOwner != null; }
        }

        public bool OffHook { get; internal set; }

        public bool Ringer { get; internal set; }

        public bool RingerSilent { get; internal set; }

        public bool Muted { get; internal set; }

        public bool OnHold { get; internal set; }

        public string CallerId { get; internal set; }

        public bool Busylight { get; internal set; }

        /// <summary>
        /// The headset's other line is ringing or busy (reported as the Ringer state).
        /// </summary>
        public bool LineBusy { get; private set; }

        /// <summary>
        /// The headset is busy outside the softphone (reported as the OffHook state).
        /// </summary>
        public bool IdleBusy { get; private set; }

        internal object LockOwner { get; set; }

        public void PressButton(ButtonId button, bool? value)
        {
            this.ButtonPressed?.Invoke(button, value);
        }

        public void ReportState(StateId state, bool value)
        {
            if (state == StateId.Ringer)
                this.LineBusy = value;
            else
                this.IdleBusy = value;
            this.StateReported?.Invoke(state, value);
        }
    }
}
