using FenlarioTelephonyApi;

namespace SkypeDriver
{
    /// <summary>
    /// What the headset provider hands on to the call manager: the selected headset and its
    /// button and state events.
    /// </summary>
    interface ICallManager
    {
        void SetHeadset(ITelephonyDevice headset);

        void FromHeadsetLineBusyChanged(bool lineBusy);

        void FromHeadsetIdleBusyChanged(bool idleBusy);

        void FromHeadsetHookSwitch(bool offHook);

        void FromHeadsetMicrophoneMute();

        void FromHeadsetRedial();

        void FromHeadsetRejectCall();

        void FromHeadsetFlash();

        void FromHeadsetFireAlarm();

        void FromHeadsetPhoneKeyNumber(char key, bool keyPressed);

        void FromHeadsetPhoneKeyClear(bool keyPressed);
    }
}
