// Stand-in for the maker's headset telephony API (FenlarioTelephonyApi): the identifiers and event
// arguments of the HID telephony usages the Skype driver handles.
using System;

namespace FenlarioTelephonyApi
{
    public enum ButtonId
    {
        OffHook,
        Mute,
        Redial,
        Drop,
        FlashRecall,
        ChamUp,
        PhoneKey0,
        PhoneKey1,
        PhoneKey2,
        PhoneKey3,
        PhoneKey4,
        PhoneKey5,
        PhoneKey6,
        PhoneKey7,
        PhoneKey8,
        PhoneKey9,
        PhoneKeyStar,
        PhoneKeyPound,
        PhoneKeyPlus,
        Clear
    }

    /// <summary>
    /// States the headset reports: Ringer while its other line (a desk phone or mobile) rings or is
    /// busy, OffHook while the headset itself is busy outside the softphone.
    /// </summary>
    public enum StateId
    {
        Ringer,
        OffHook
    }

    public enum PhoneNumberId
    {
        Fire
    }

    public class ButtonInputEventArgs : EventArgs
    {
        public ButtonInputEventArgs(ButtonId button, bool? value)
        {
            this.Button = button;
            this.Value = value;
        }

        public ButtonId Button { get; private set; }

        /// <summary>
        /// The button's new position, or null for a button that only reports a press.
        /// </summary>
        public bool? Value { get; private set; }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public StateChangeEventArgs(StateId state, bool value)
        {
            this.State = state;
            this.Value = value;
        }

        public StateId State { get; private set; }

        public bool Value { get; private set; }
    }
}
