/*
 * Bridges a telephony headset and a text-command softphone for call control and presence. Headset
 * events (hook switch, flash, redial, reject, keypad, busy signals) become command strings sent
 * through the softphone, and the affected Call objects are marked with pending states. Softphone
 * events (routing, ringing, in progress, hold, finished, partner details, presence) confirm or
 * settle those states and drive the headset's hook switch, ringer, hold indicator, caller ID and
 * busylight. All handlers share one singleton's fields, the Call registry and three timers for
 * delayed on-hook, the off-hook event window and a post-call presence recheck. Initialize must run
 * before any handler that sends a message.
 */
using FenlarioTelephonyApi;
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Win32;

namespace SkypeDriver
{
    internal class CallManager : ICallManager
    {
        /// <summary>
        /// Delay before the hook switch is dropped through onHookTimer, used when nothing active is
        /// left after a hold or after a finish inside the off-hook event window.
        /// </summary>
        private const int ON_HOOK_DELAY_MS              = 400;
        /// <summary>
        /// How long the off-hook event window stays open after an on-hook press while a held or
        /// ringing call coexists with an in-progress call.
        /// </summary>
        private const int OFF_HOOK_EVENT_TIMEOUT_MS     = 200;
        /// <summary>
        /// Input idle time that must be exceeded for IsSystemIdle to return true. For example, 6000
        /// ms since the last input counts as idle, but exactly 5000 ms does not.
        /// </summary>
        private const int THRESHOLD_TIME_DELAY_MS       = 5000;
        /// <summary>
        /// Due time and period of the post-call presence recheck. The callback stops the timer on
        /// its first tick, so it fires once per arming.
        /// </summary>
        private const int WAIT_FOR_LINEBUSY_INTERVAL_MS = 2000;

        /// <summary>
        /// Single shared instance, built when the type is initialized, so the power-mode
        /// subscription in the constructor happens exactly once.
        /// </summary>
        private static readonly CallManager instance = new CallManager(); 

        /// <summary>
        /// Digits typed on the headset keypad. While idle they collect into a number that off-hook
        /// dials. During an in-progress call each digit is sent as DTMF and cleared at once.
        /// </summary>
        private string currentPhoneKeys              = "";

        /// <summary>
        /// Null while no headset is attached. Most handlers check this. Lock and Unlock decide
        /// whether this instance owns the device.
        /// </summary>
        private ITelephonyDevice headset             = null;
        private ISoftphone softphone                 = null;

        /// <summary>
        /// Set by SkypeConnectionEstablished and cleared by SkypeConnectionLost. Every presence
        /// change sent from this class first checks it through IsSoftphoneAvailable.
        /// </summary>
        private bool skypeAvailable                  = false;
        /// <summary>
        /// True after a redial had to put an in-progress call on hold first.
        /// FromSkypeCallOnLocalHold places the redial once no hold is still pending.
        /// </summary>
        private bool redialPending                   = false;
        /// <summary>
        /// While true, a call that finishes without leaving anything active drops the hook after
        /// ON_HOOK_DELAY_MS instead of at once.
        /// </summary>
        private bool offHookEventWindowOpen          = false;
        /// <summary>
        /// True only when this class itself set DND because the line was busy. ResetSkypePresence
        /// and the sign-in path revert DND to ONLINE only while it is set, so a DND the user chose
        /// is kept.
        /// </summary>
        private bool isSkypePresenceChanged          = false;
        /// <summary>
        /// Result of the idle-time check taken on an ONLINE to AWAY change. While true, AWAY is
        /// treated like ONLINE by the idle-busy paths, and one DND retry is allowed.
        /// </summary>
        private bool isThresholdTimeDelayCrossed     = false;
        /// <summary>
        /// Set on system suspend. It makes the next presence reports go through
        /// UpdatePresenceOnPowerModeChange until that method clears it.
        /// </summary>
        private bool isPowerModeChanged              = false;
        /// <summary>
        /// Set when a presence report arrives with no network available. It is handled once the
        /// network is back and the stored presence is OFFLINE.
        /// </summary>
        private bool isNetworkStateChanged           = false;
        /// <summary>
        /// Last line-busy state of the device. It is stored even while the softphone is unavailable
        /// so that sign-in can apply it later.
        /// </summary>
        private bool isDeviceBusy                    = false;
        /// <summary>
        /// Last idle-busy state. While true, line-busy changes leave presence alone.
        /// </summary>
        private bool isDeviceIdleBusy                = false;
        /// <summary>
        /// True when this class set DND or turned the busylight on for idle busy or for an idle
        /// DND. Only then will an ONLINE report or end of idle busy undo it.
        /// </summary>
        private bool isPresenceChangedInIdleMode     = false;

        /// <summary>
        /// Partner handle of the most recent outgoing call, filled by FromSkypePartnerHandle.
        /// Redial does nothing while it is null or empty.
        /// </summary>
        private string redialNumber                  = null;
        /// <summary>
        /// Last status string reported by the softphone. It is compared with ONLINE, AWAY, DND and
        /// OFFLINE, and ResetState sets it to UNKNOWN so that no presence rule matches until a real
        /// status arrives.
        /// </summary>
        private string skypePresence                 = null;

        /// <summary>
        /// Each timer is created stopped and armed only through Change. Its callback runs on a
        /// thread-pool thread.
        /// </summary>
        private readonly Timer onHookTimer           = null;
        private readonly Timer offHookEventWindowTimer = null;
        private readonly Timer waitForLineBusyTimer  = null;

        public static CallManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// When false, busy states turning true leave presence alone and the busylight is not
        /// driven. States turning false are still recorded.
        /// </summary>
        public bool SetPresenceEnabled { get; set; }
        

        private CallManager()
        {
            // Due time and period are both Infinite, so no callback fires until Change arms the
            // timer.
            onHookTimer = new Timer(new System.Threading.TimerCallback(SetOnHookDelayed), null, Timeout.Infinite, Timeout.Infinite);
            offHookEventWindowTimer = new Timer(new System.Threading.TimerCallback(OffHookEventWindowExpired), null, Timeout.Infinite, Timeout.Infinite);
            waitForLineBusyTimer = new Timer(new System.Threading.TimerCallback(UpdateSkypePresenceOnLineBusy), null, Timeout.Infinite, Timeout.Infinite);
            // Static system event. Because the instance is a process-wide singleton, the handler
            // stays subscribed for the whole process.
            SystemEvents.PowerModeChanged += SystemEventPowerModeChanged;
        }

        /// <summary>
        /// Must be called before any handler that sends a message, since softphone is null until
        /// then. It also clears the busy and presence-change flags.
        /// </summary>
        public void Initialize(ISoftphone softphone)
        {
            isDeviceBusy                        = false;
            isSkypePresenceChanged              = false;
            isPresenceChangedInIdleMode         = false;

            this.softphone                      = softphone;
            ResetState();
        }

        public void SkypeConnectionEstablished()
        {
            Logger.Write("SKYPE connection established");

            skypeAvailable       = true;
            // Runs before ResetState, so it evaluates the last stored presence. That value is
            // UNKNOWN right after Initialize, and then no rule in it matches.
            UpdateSkypePresenceOnSignedInAndNetworkPlugIn(skypePresence);
            ResetState();
            // Asks for the current status and mute state so that the UNKNOWN presence just stored
            // and the headset mute can be refreshed.
            softphone.SendMessage("GET USERSTATUS");
            softphone.SendMessage("GET MUTE");
            
        }

        public void SkypeConnectionLost()
        {
            Logger.Write("SKYPE connection lost");
            skypeAvailable = false;
            // Each tracked call goes through the normal finish path, so the ringer, hook and hold
            // indicators are reset and the headset is unlocked once no calls remain.
            foreach (Call call in Call.GetAllCalls())
                FromSkypeCallFinished(call.CallId);
        }

        // ------------ Driver --> Softphone ('G') ------------

        public void SetHeadset(ITelephonyDevice headset)
        {
            // A new or removed headset cancels any redial that was waiting for a hold.
            this.headset = headset;
            redialPending = false;

            if (headset != null)
            {
                // If at least one call is active, create the corresponding call object
                // and set the headset hook switch state accordingly.
                if (AnyCallsActive())
                {
                    // State is pushed to the headset only if this instance can take it. A failed
                    // Lock means it is held elsewhere, and nothing is set.
                    if (headset.Lock())
                    {
                        // Mirrors the active call on the newly attached headset and asks for the
                        // mute state to sync its microphone indicator.
                        headset.SetHookState(true);
                        softphone.SendMessage("GET MUTE");
                    }
                }
                else
                {
                    // With no active call, a call still ringing makes the new headset ring. The
                    // second argument is true while presence is DND.
                    Call call = Call.FindCall(CallState.IncomingRing);
                    if (call != null)
                    {
                        if (headset.Lock())
                        {                            
                            headset.SetRinger(true, skypePresence == "DND");
                            // Caller ID is shown only when the device supports it and a display
                            // name was already received for this call.
                            if (headset.IsCallerIdSupported && (call.partnerDisplayName != ""))
                                headset.SetCallerId(call.partnerDisplayName);
                        }
                    }
                }                    
            }
            else
                currentPhoneKeys = "";

            
            // On attach, a busy line sets DND at once. Otherwise a headset with a busylight is
            // aligned with the current presence.
            if (headset != null && SetPresenceEnabled)
            {
                // Check the device for a line busy or idle busy status
                isDeviceBusy = headset.IsLineBusy;
                if (isDeviceBusy)
                {
                    UpdateSkypePresence(isDeviceBusy);
                }
                else if (headset.IsSetBusylightSupported)
                {
                    UpdatePresenceBasedOnSoftphoneAvailability();
                }
            }
        }

        public bool IsSoftphoneAvailable()
        {
            return skypeAvailable;
        }

        public void ResetSkypePresence()
        {
            // All three conditions are needed. For example, a DND the user chose leaves
            // isSkypePresenceChanged false and is kept.
            if((isSkypePresenceChanged) && (IsSoftphoneAvailable()) && (skypePresence == "DND"))
            {                
                softphone.SendMessage("SET USERSTATUS ONLINE");                
                isSkypePresenceChanged = false;                
            }
        }
        // ------------ Headset --> Softphone ('H') ------------

        public void FromHeadsetMicrophoneMute()
        {
            Logger.Write("[Track:Call control.Skype_Headset_Mute]", "RI");
            // The mute state is not changed here. The method only sends a tagged GET MUTE request
            // to the softphone.
            softphone.SendMessage("#MUTE_BTN_PRESSED GET MUTE");
        }

        public void FromHeadsetHookSwitch(bool offHook)
        {
            Logger.Write("SKYPE FromHeadsetHookSwitch - offHook=" + offHook);
            Logger.Write("[Track:Call control.Skype_Headset_HookSwitch_" + (offHook ? "OffHook" : "OnHook") + "]", "RI");

            // Hook events that arrive before a headset and softphone are set are ignored.
            if (headset == null || softphone == null)
                return;
            // Cancels any delayed on-hook first, so that a timer started by an earlier hold or
            // finish cannot drop the hook after this event.
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

            if (offHook)
            {
                // A new off-hook press closes the off-hook event window early.
                offHookEventWindowOpen = false;
                Call call = Call.FindCall(CallState.IncomingRing);
                if (call != null)
                {
                    // Off-hook answers a ringing call. The call stays
                    // IncomingRingInProgressPending until FromSkypeCallInProgress confirms it.
                    softphone.SendMessage("SET CALL " + call.CallId + " STATUS INPROGRESS");
                    call.SetCallState(CallState.IncomingRingInProgressPending);
                }
                else
                {
                    // Ownership probe: if not already owned, the headset is taken and released at
                    // once. If another instance holds it, the press is ignored.
                    if (!headset.IsLocked)
                    {
                        if (!headset.Lock())
                            return;
                        headset.Unlock();
                    }
                    softphone.SendMessage("FOCUS");
                    if (currentPhoneKeys != "")
                    {
                        // Dials what was typed, trimmed by SpeedDialCleanup. For example, keys
                        // "0049+12" dial "0049+".
                        currentPhoneKeys = SpeedDialCleanup();
                        softphone.SendMessage("OPEN CONTACTS");
                        softphone.SendMessage("CALL " + currentPhoneKeys);
                    }
                }
            }
            else {
                // Computed before the loop, because the loop changes call states.
                bool inProgressCallExists = Call.FindCall(CallState.InProgress) != null;
                currentPhoneKeys = "";
                // For example, with A in progress and B on local hold, A is finished and B stays
                // held, but the window opens because an in-progress call existed.
                foreach (Call call in Call.GetAllCalls())
                {
                    // If any other call than incoming or on-hold calls are active - finish them.
                    // NOTE: On hook for an incoming call in Ring is the same as Reject.
                    if (call.GetCallState() != CallState.IncomingRing && call.GetCallState() != CallState.OnLocalHold)
                    {
                        softphone.SendMessage("SET CALL " + call.CallId + " STATUS FINISHED");
                        call.SetCallState(CallState.FinishPending);
                    }
                    else if (inProgressCallExists)
                    {
                        // Softphone does not notify call finished for call that goes on hold in conjunction
                        // with Resume call. Hence flag that on-hook was pressed. On-hook can only be pressed 
                        // by mistake in this case, since on-hook for resume call was already pressed (i.e. offhook). 
                        // Resume (on headset) will cause the current call to be finished.
                        Logger.Write("SKYPE Opening off-hook event window");
                        offHookEventWindowOpen = true;
                        // One-shot timer that closes the window after OFF_HOOK_EVENT_TIMEOUT_MS
                        // through OffHookEventWindowExpired.
                        offHookEventWindowTimer.Change(OFF_HOOK_EVENT_TIMEOUT_MS, Timeout.Infinite);
                    }
                }
            }
        }

        public void FromHeadsetRedial()
        {
            Logger.Write("[Track:Call control.Skype_Headset_Redial]", "RI");

            // Same ownership probe as the off-hook path. If another instance holds the headset,
            // redial does nothing.
            if (!headset.IsLocked)
            {
                if (!headset.Lock())
                    return;
                headset.Unlock();
            }
            if (!String.IsNullOrEmpty(redialNumber))
            {
                redialPending = false;

                // No redial while an outgoing call is still ringing.
                if (Call.FindCall(CallState.OutgoingRing) != null)
                    return;

                // No redial if a tracked call already has the redial number as its partner.
                ArrayList calls = Call.GetAllCalls();
                foreach (Call call in calls)
                {
                    if (call.calledParty == redialNumber)
                        return;
                }
                // Every in-progress call is held first. The redial itself is placed from
                // FromSkypeCallOnLocalHold after the holds are confirmed.
                foreach (Call call in calls)
                {
                    if (call.GetCallState() == CallState.InProgress)
                    {
                        // Redial is performed on the PC only. Hence, hold the ongoing call before initiating redial.
                        softphone.SendMessage("SET CALL " + call.CallId + " STATUS ONHOLD");
                        call.SetCallState(CallState.OnHoldPending);
                        redialPending = true;
                    }
                }
                // If no call is in-progress, perform Redial immediately.
                if (!redialPending)
                {
                    // Only reached when no in-progress call had to be held.
                    softphone.SendMessage("OPEN CONTACTS");
                    softphone.SendMessage("CALL " + redialNumber);
                }
            }
        }

        public void FromHeadsetRejectCall()
        {
            Logger.Write("[Track:Call control.Skype_Headset_RejectCall]", "RI");

            // Total on-hook reject
            Call incomingRingCall = Call.FindCall(CallState.IncomingRing);
            // A ringing call is rejected only while this instance owns the headset. Otherwise the
            // press finishes every call on local hold.
            if (incomingRingCall != null && headset.IsLocked)
            {
                softphone.SendMessage("SET CALL " + incomingRingCall.CallId + " STATUS FINISHED");
            }
            else
            {
                // Reject on-hold call
                foreach (Call call in Call.GetAllCalls())
                {
                    if (call.GetCallState() == CallState.OnLocalHold)
                    {
                        softphone.SendMessage("SET CALL " + call.CallId + " STATUS FINISHED");
                        call.SetCallState(CallState.FinishPending);
                    }
                }
            }
        }

        public void FromHeadsetFlash()
        {
            // All three lookups happen before any state changes. This way the call held by this
            // same flash is not picked as the one to resume.
            Call inProgressCall = Call.FindCall(CallState.InProgress);
            Call incomingRingCall = Call.FindCall(CallState.IncomingRing);
            Call nextOnHoldCall = Call.GetNextOnHoldCall();
            try
            {
                // Flash discards any digits typed so far.
                currentPhoneKeys = "";

                // Go on hold
                if (inProgressCall != null && !inProgressCall.onRemotehold)
                {
                    // A conference is held as a whole: each call with the same conferenceId gets
                    // ONHOLD. Calls held by the remote side are skipped by the check above.
                    if (!inProgressCall.IsConferenceCall())
                    {
                        Logger.Write("[Track:Call control.Skype_Headset_Flash_OnHold]", "RI");
                        softphone.SendMessage("SET CALL " + inProgressCall.CallId + " STATUS ONHOLD");
                        inProgressCall.SetCallState(CallState.OnHoldPending);
                    }
                    else
                    {
                        foreach (Call call in Call.GetConferenceCalls(inProgressCall.conferenceId))
                        {
                            softphone.SendMessage("SET CALL " + call.CallId + " STATUS ONHOLD");
                            call.SetCallState(CallState.OnHoldPending);
                        }
                    }
                }

                // Incoming RING has higher priority than On Hold in flash handling
                if (incomingRingCall != null)
                {
                    // A ringing call takes priority over resuming. For example, with A in
                    // progress, B ringing and C held, A is held, B is answered and C stays held.
                    softphone.SendMessage("SET CALL " + incomingRingCall.CallId + " STATUS INPROGRESS");
                    incomingRingCall.SetCallState(CallState.IncomingRingInProgressPending);
                }
                else if (nextOnHoldCall != null)
                {
                    // Resume
                    if (!nextOnHoldCall.IsConferenceCall())
                    {
                        // Resume is only reached when nothing is ringing. Like hold, it covers
                        // every call of a conference.
                        Logger.Write("[Track:Call control.Skype_Headset_Flash_Resume]", "RI");
                        softphone.SendMessage("SET CALL " + nextOnHoldCall.CallId + " STATUS INPROGRESS");
                        nextOnHoldCall.SetCallState(CallState.InProgressPending);
                    }
                    else
                    {
                        foreach (Call call in Call.GetConferenceCalls(nextOnHoldCall.conferenceId))
                        {
                            softphone.SendMessage("SET CALL " + call.CallId + " STATUS INPROGRESS");
                            call.SetCallState(CallState.InProgressPending);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed flash leaves any states already set
                // as pending.
                Logger.Write("SKYPE FromHeadsetFlash exception: " + e.Message);
            }
        }

        public void FromHeadsetFireAlarm()
        {
            softphone.SendMessage("FOCUS");
            softphone.SendMessage("OPEN CONTACTS");
            // The number comes from the headset. When it is null, only FOCUS and OPEN CONTACTS are
            // sent.
            string phoneNumber = headset.GetPhoneNumber(PhoneNumberId.Fire);
            if (phoneNumber != null)
                softphone.SendMessage("CALL " + phoneNumber);
        }

        public void FromHeadsetPhoneKeyNumber(char key, bool keyPressed)
        {
            // Digits are handled on key release only.
            if (keyPressed == false)
            {
                currentPhoneKeys += key.ToString();
                Call call = Call.FindCall(CallState.InProgress);
                if (call != null)
                {
                    // During a call the buffer is sent as DTMF and emptied, so each release
                    // normally sends just one digit.
                    softphone.SendMessage("SET CALL " + call.CallId + " DTMF " + currentPhoneKeys);
                    currentPhoneKeys = "";
                }
            }
        }

        public void FromHeadsetPhoneKeyClear(bool keyPressed)
        {
            // Removes the last typed digit on release. For example, "123" becomes "12". An empty
            // buffer is left alone.
            if (!keyPressed && currentPhoneKeys.Length > 0)
            {
                string tempKeys = "";
                for (int i = 0; i < (currentPhoneKeys.Length - 1); i++)
                {
                    tempKeys += currentPhoneKeys[i].ToString();
                }
                currentPhoneKeys = tempKeys;
            }
        }

        // Device busy changes Skype presence status to Do Not Disturb.
        // Check if device is in busy state or not (Headset Off/On-hook).
        public void FromHeadsetLineBusyChanged(bool lineBusy)
        {
            // If manual user presence is enabled, when the headset line busy is true,
            // layer app should not update the SKYPE presence status.
            if (lineBusy && !SetPresenceEnabled)
                return;

            // If the device idle busy signal is triggered, we should not update the skype presence. 
            // This is handled in device layer.            
            if (isDeviceIdleBusy) 
                return;
            
            // Update skype DND status accordingly            
            UpdateSkypePresence(lineBusy);
        }

        /// <summary>
        /// Going idle-busy is ignored while presence is disabled. Leaving idle busy still reaches
        /// UpdatePresenceForIdleBusy, which records the state before its own checks.
        /// </summary>
        public void FromHeadsetIdleBusyChanged(bool idleBusy)
        {
            // If manual user state is enabled, when the headset idle busy is true,
            // layer app should not update the SKYPE presence status.
            if (idleBusy && !SetPresenceEnabled)
                return;

            // Ring light flashes or solid on indicates the telephony idle busy state of the device.
            // Update the presence information to skype.
            UpdatePresenceForIdleBusy(idleBusy);
        }

        // ------------ Softphone --> Driver ('S') ------------
        public void FromSkypeMicrophoneMute(bool mute)
        {
            // Mute changes are mirrored only while a call exists and this instance owns the
            // headset.
            if (Call.NumberOfCalls() != 0)
            {
                // If softphone or windows OS changes mute state, update it to the headset
                if (headset != null && headset.IsLocked)
                {
                    headset.SetMicrophoneMuted(mute);
                }
            }
        }

        /// <summary>
        /// Outgoing call from the softphone. A call id that is already tracked is ignored, so
        /// duplicate routing events do nothing.
        /// </summary>
        public void FromSkypeCallRouting(int callId)
        {
            if (headset == null)
                return;
            Call call = Call.FindCall(callId);
            if (call != null)
                return;

            // Cancels a pending delayed on-hook so it cannot drop the hook for this new call.
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (!headset.Lock())
                return;                                    // Already acquired by other driver instance

            // The object is not kept here. Later handlers look it up by id through Call.FindCall.
            new Call(callId, CallState.OutgoingRing, CallType.OutgoingCall);

            headset.SetHookState(true);
            // The reply, handled by FromSkypePartnerHandle, sets calledParty and the redial
            // number.
            softphone.SendMessage("GET CALL " + callId + " PARTNER_HANDLE");
        }

        /// <summary>
        /// Only the first ringing call starts the ringer and asks for caller ID. A second one is
        /// only tracked, and FromSkypeCallInProgress rings it as call waiting once the first is
        /// answered.
        /// </summary>
        public void FromSkypeCallRinging(int callId)
        {
            if (headset == null)
                return;
            Call call = Call.FindCall(callId);
            if (call != null)
                return;                                    // Duplicate event?
            if (!headset.Lock())
            {
                Logger.Write("SKYPE FromSkypeCallRinging: Unable to lock headset");
                return;                                    // Already acquired by other driver instance
            }

            if (Call.FindCall(CallState.IncomingRing) == null)
            {
                headset.SetRinger(true, skypePresence == "DND");
                if (headset.IsCallerIdSupported)
                    softphone.SendMessage("GET CALL " + callId + " PARTNER_DISPNAME");
            }
            new Call(callId, CallState.IncomingRing, CallType.IncomingCall);
        }

        public void FromSkypeCallInProgress(int callId)
        {
            bool silenceRinger = false;
            Call call = Call.FindCall(callId);
            if (call == null)
                return;

            // A call reported in progress is no longer on remote hold, so flash may hold it again.
            if (call.onRemotehold)
            {
                call.onRemotehold = false;
            }
            // If call is IncomingRingInProgressPending, hook switch for Accept has
            // already been set. If call is FinishedPending user has pressed
            // Release and on hook has already been set.
            if (call.GetCallState() == CallState.OnHoldPending || call.GetCallState() == CallState.FinishPending)
            {
                // A stale in-progress report for a call that is being held or finished is ignored.
                return;
            }
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);

            // The ringer is silenced only if this call was ringing or being answered.
            if ((call.GetCallState() == CallState.IncomingRingInProgressPending) ||
                (call.GetCallState() == CallState.IncomingRing))
                silenceRinger = true;
            call.SetCallState(CallState.InProgress);
            if (headset != null && headset.IsLocked)
            {
                headset.SetHookState(true);
                // The hold indicator shows whether any other call is still on local hold.
                headset.SetCallOnHold(Call.FindCall(CallState.OnLocalHold) != null);

                currentPhoneKeys = "";

                // Silence the ringer
                if (silenceRinger) {
                    headset.SetRinger(false, skypePresence == "DND");                    
                }

                // It it is a call waiting call, start ringing
                // It is a call waiting call if another incoming ring/call waiting call exists or
                // if this incoming call is silenced due to ongoing call on Skype call control window.

                Call nextCall = Call.FindCall(CallState.IncomingRing);
                // If another call is still ringing, the ringer restarts for it and its caller ID
                // is requested, as call waiting.
                if (nextCall != null)
                {
                    // Signal to headset that call waiting call is ringing
                    headset.SetRinger(true, skypePresence == "DND");
                    // Start Caller Id (call waiting)
                    if (headset.IsCallerIdSupported)
                        softphone.SendMessage("GET CALL " + nextCall.CallId + " PARTNER_DISPNAME");
                }
            }            
        }

        /// <summary>
        /// Settles the headset after a call ends. Later steps pick exactly one of these, in order:
        /// keep the hook for a held call, ring for a waiting call, keep the hook for an active
        /// call, delay on-hook inside the event window, or go on-hook. An owned headset is released
        /// when no calls remain, and a one-shot presence recheck is armed after
        /// WAIT_FOR_LINEBUSY_INTERVAL_MS.
        /// </summary>
        public void FromSkypeCallFinished(int callId)
        {
            bool session_answered = false;
            Call call = Call.FindCall(callId);
            if (call == null)
                return;                                        // Skype client ended the call w.o. giving RINGING
                                                               // or IN_PROGESS before

            CallState prevCallState = call.GetCallState();
            // session_answered is true only when the ended call was ringing or being answered on
            // an owned headset. Only then is another ringing call picked up below.
            if ((prevCallState == CallState.IncomingRing) || (prevCallState == CallState.IncomingRingInProgressPending))
            {                
                if((headset != null) && headset.IsLocked)
                {
                    session_answered = true;
                    headset.SetRinger(false, skypePresence == "DND");
                }                
            }
            // Removed before the checks below so that it no longer counts as held, ringing or
            // active.
            call.DeleteCall();

            if (headset != null && headset.IsLocked)
            {
                if (Call.GetNextOnHoldCall() != null)
                {
                    // Another call is on hold so the call stack must be kept alive
                    headset.SetCallOnHold(true);
                    // With a held call left, the hook stays up only if AnyCallsActive still finds
                    // an active call.
                    headset.SetHookState(AnyCallsActive());                    
                }
                else
                {
                    Call nextIncomingRingCall = null;

                    // If call answered from the softphone when headset is already ringing, start ringing.
                    if(session_answered)
                        nextIncomingRingCall = Call.FindCall(CallState.IncomingRing);

                    if (nextIncomingRingCall != null)
                    {
                        // New ringing call; start or continue ringing
                        headset.SetRinger(true, skypePresence == "DND");
                        if (headset.IsCallerIdSupported)
                            softphone.SendMessage("GET CALL " + nextIncomingRingCall.CallId + " PARTNER_DISPNAME");
                    }                        
                    else if (AnyCallsActive())
                    {
                        headset.SetHookState(true);
                    }
                    else if (offHookEventWindowOpen)
                    {
                        //On clicking reject softphone tries to set the hook switch to false
                        Logger.Write("SKYPE Starting on-hook timer");
                        // Inside the off-hook window, the hook is dropped by SetOnHookDelayed
                        // after ON_HOOK_DELAY_MS instead of at once.
                        onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);
                    }
                    else
                    {
                        headset.SetHookState(false);
                    }
                    headset.SetCallOnHold(false);
                }

                // With no calls left, the microphone is unmuted and the headset released for other
                // instances.
                if (Call.NumberOfCalls() == 0)     // Nothing left; release the headset
                {
                    headset.SetMicrophoneMuted(false);
                    headset.Unlock();
                }

                // Wait for line busy - to enable the headset application in Skype if the headset is connected and on-hook.
                waitForLineBusyTimer.Change(WAIT_FOR_LINEBUSY_INTERVAL_MS, WAIT_FOR_LINEBUSY_INTERVAL_MS);
            }
        }

        public void FromSkypeCallOnLocalHold(int callId)
        {
            // Return late calls. A headset without call hold still has its held call tracked, so
            // that a pending redial is placed.
            if(headset == null)
            {
                return;
            }

            // Unknown calls and repeated hold reports are ignored.
            Call call = Call.FindCall(callId);
            if (call == null || call.GetCallState() == CallState.OnLocalHold)
            {
                return;
            }

            // If an in-progress pending event is in the queue, don't process this event
            if (call.GetCallState() == CallState.InProgressPending)
            {
                // A hold report for a call whose resume is already requested is ignored, so the
                // pending resume decides its state.
                return;
            }

            // Captured before the state change below, so that the ringer can still be silenced
            // afterward.
            bool isIncomingRing = call.GetCallState() == CallState.IncomingRing;

            if (headset.IsCallOnHoldSupported)
                headset.SetCallOnHold(true);

            call.SetCallState(CallState.OnLocalHold);

            // The hook is left alone while a call is ringing. Otherwise it stays up for an active
            // call, or drops after ON_HOOK_DELAY_MS.
            if (Call.FindCall(CallState.IncomingRing) == null)
            {
                if (AnyCallsActive())
                {
                    headset.SetHookState(true);
                }
                else
                {
                    // No calls to hold locally. Initiate timer to set hook state off.
                    Logger.Write("SKYPE Starting on-hook timer");
                    onHookTimer.Change(ON_HOOK_DELAY_MS, Timeout.Infinite);
                }
            }
            if(isIncomingRing)
                headset.SetRinger(false, skypePresence == "DND");

            // I calls are put on hold initially, Skype will put incoming call in On Hold.
            // So, need to initiate outgoing in that case.
            if (redialPending && Call.FindCall(CallState.OnHoldPending) == null)
            {
                // Places the waiting redial once no hold request is still pending. For example,
                // with two in-progress calls held by redial, it fires only on the second
                // confirmation.
                redialPending = false;
                softphone.SendMessage("OPEN CONTACTS");
                softphone.SendMessage("CALL " + redialNumber);
            }
        }

        public void FromSkypeCallOnRemoteHold(int callId)
        {
            Call call = Call.FindCall(callId);
            if (call == null)
            {
                return;
            }
            // The flag makes flash skip holding this call until FromSkypeCallInProgress clears it.
            call.onRemotehold = true;

            if (call.GetCallState() == CallState.OnLocalHold || call.GetCallState() == CallState.InProgressPending)
            {
                // A call put on hold by the remote side while held locally, or while a resume is
                // pending, is treated as in progress.
                call.SetCallState(CallState.InProgress);

                // Hook up and hold indicator off, unless another call is still on local hold.
                if (headset != null && Call.FindCall(CallState.OnLocalHold) == null)
                {
                    headset.SetHookState(true);
                    headset.SetCallOnHold(false);
                }
            }
        }

        public void FromSkypeCallIsConference(int callId, int conferenceId)
        {
            Call call = Call.FindCall(callId);
            if (call != null)
            {
                // Calls sharing this id are held and resumed together by flash.
                call.conferenceId = conferenceId;
            }
        }

        public void FromSkypePartnerHandle(int callId, string partnerHandle)
        {
            Call call = Call.FindCall(callId);
            if (call == null)
            {
                return;
            }
            // Surrounding whitespace is trimmed. For example, "  user1 " becomes "user1", and a
            // handle that is only blanks is ignored.
            partnerHandle = partnerHandle.Trim();
            if (partnerHandle == "")
            {
                return;
            }
            call.calledParty = partnerHandle;

            if (call.GetCallType() == CallType.OutgoingCall)
            {
                // Only outgoing calls update the redial number.
                redialNumber = partnerHandle;
            }
        }

        public void FromSkypePartnerDisplayName(int callId, string dispName)
        {
            Call call = Call.FindCall(callId);
            if (call == null)
                return;
            if(call.GetCallType() == CallType.IncomingCall && headset != null && headset.IsCallerIdSupported)
            {
                // Stored on the call so that SetHeadset can show it again if a headset is attached
                // while the call rings.
                call.partnerDisplayName = dispName;
                headset.SetCallerId(dispName);
            }
        }

        public void FromSkypePresenceChanged(string newSkypePresenceStatus)
        {           
            // After a suspend, only a wake-up that finds a presence change still flagged goes
            // through the power-mode handling.
            if(isPowerModeChanged)
            {                
                if(isSkypePresenceChanged || isPresenceChangedInIdleMode)
                {                   
                    UpdatePresenceOnPowerModeChange(newSkypePresenceStatus); // wake up other than ONLINE status                   
                }                
            }           

            if(NetworkInterface.GetIsNetworkAvailable())
            {
                // After the network came back, any report is dropped, including its storage in
                // skypePresence, until the stored presence is OFFLINE. At that point the sign-in
                // rules run once and the new status is stored.
                if(isNetworkStateChanged)
                {
                    if(skypePresence != "OFFLINE")  // Connected(ONLINE) other than OFFLINE 
                        return;
                    else
                    {                                      
                        UpdateSkypePresenceOnSignedInAndNetworkPlugIn(newSkypePresenceStatus);
                        isNetworkStateChanged = false;                        
                        skypePresence = newSkypePresenceStatus;
                        return;
                    }
                }
            }
            else
                isNetworkStateChanged = true;
            

            // Monitor the system idle timer, so that we can trigger the presence change if the thershold time is crossed,
            // once the driver receives online presence change from skype. In other words, 
            // after the threshold time delay of 5 seconds, if the hid driver transition is still off hook, 
            // then driver should update DND to skype.
            if ((skypePresence == "ONLINE") && (newSkypePresenceStatus == "AWAY"))
                isThresholdTimeDelayCrossed = IsSystemIdle();

            // Keep retrying the DND if headset is still busy
            else if (isDeviceBusy && isThresholdTimeDelayCrossed && (Call.NumberOfCalls() == 0) && (newSkypePresenceStatus == "ONLINE"))
            {               
                // Retry: when the user returns to ONLINE after being idle past the threshold, a
                // device still busy with no calls is set to DND again. The idle flag is cleared,
                // so there is at most one retry per AWAY change.
                softphone.SendMessage("SET USERSTATUS DND");                      
                isSkypePresenceChanged = true;
                isThresholdTimeDelayCrossed = false;
            }

            // The busylight mirrors presence only with no calls and a device that is not line
            // busy. An owned headset is used directly. Otherwise it is locked just for the change
            // and released, and a failed lock leaves the light as it is.
            try
            {
                // Update busylight state based on skype presence
                if (headset != null && SetPresenceEnabled && IsSoftphoneAvailable() && 
                    (Call.NumberOfCalls() == 0) && !isDeviceBusy)
                {
                    if(newSkypePresenceStatus == "DND")
                    {
                        if (headset.IsSetBusylightSupported)
                        {
                            if (headset.IsLocked)
                            {
                                headset.SetBusylightState(true);
                                isPresenceChangedInIdleMode = true;
                            }
                            else if (headset.Lock())
                            {
                                headset.SetBusylightState(true);
                                isPresenceChangedInIdleMode = true;
                                headset.Unlock();
                            }
                        }
                    }
                    else if(newSkypePresenceStatus == "ONLINE" && isPresenceChangedInIdleMode)
                    {
                        // ONLINE turns the light off only if this class turned it on, as tracked
                        // by isPresenceChangedInIdleMode.
                        if (headset.IsSetBusylightSupported)
                        {
                            if (headset.IsLocked)
                            {
                                headset.SetBusylightState(false);
                                isPresenceChangedInIdleMode = false;
                            }
                            else if (headset.Lock())
                            {
                                headset.SetBusylightState(false);
                                isPresenceChangedInIdleMode = false;
                                headset.Unlock();
                            }
                        }
                    }
                    
                }
            }
            catch (Exception e)
            {
                Logger.Write("SKYPE Set busylight failed with exception: " + e.Message);
            }

            // Stored last, so that every check above compares the previous status with the new
            // one.
            skypePresence = newSkypePresenceStatus;
        }

        // Check device for busy status
        // Exception call-flow: If the user has not loged in, Busylight shall not be turned on or off.
        // At the same time, the HID driver user state shall be maintained independently. In other words,
        // Once the user logs in, the busylight state shall be updated to Skype and will reflect the 
        // state of the device.
        private void UpdateSkypePresence(bool lineBusy)
        {
            // Recorded before the availability check, so that a busy line seen while signed out is
            // applied by the sign-in path.
            isDeviceBusy = lineBusy;
            if (!IsSoftphoneAvailable())
            {
                return;
            }

            if (lineBusy)
            {
                // If skypePresence is UNKNOWN when skype is available, then the skype menu will not be updated
                // with updates. Hence this addtional check.
                if ((skypePresence == "ONLINE") && (Call.NumberOfCalls() == 0))
                {
                    softphone.SendMessage("SET USERSTATUS DND");
                    isSkypePresenceChanged = true;
                }
            }            
            else
            {                      
                // Line no longer busy: ResetSkypePresence reverts DND only if this class set it.
                ResetSkypePresence();
            }
        }

        // Check device for idle busy status 
        private void UpdatePresenceForIdleBusy(bool idleBusy)
        {
            // Recorded first and always. FromHeadsetLineBusyChanged reads it to skip line-busy
            // updates while idle busy.
            isDeviceIdleBusy = idleBusy;
            try
            {               
                if (IsSoftphoneAvailable() && SetPresenceEnabled)
                {
                    if (idleBusy)
                    {
                        // DND from ONLINE, or from AWAY once the idle threshold was crossed, and
                        // only with no calls.
                        if ((skypePresence == "ONLINE" || (skypePresence == "AWAY" && isThresholdTimeDelayCrossed)) &&
                            (Call.NumberOfCalls() == 0))
                        {
                            softphone.SendMessage("SET USERSTATUS DND");
                            isPresenceChangedInIdleMode = true;
                        }
                    }
                    else
                    {
                        // Reverts to ONLINE only a DND that this idle-busy path or the busylight
                        // logic marked.
                        if(skypePresence == "DND" && isPresenceChangedInIdleMode)
                        {
                            softphone.SendMessage("SET USERSTATUS ONLINE");
                            isPresenceChangedInIdleMode = false;
                        }                        
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("SKYPE UpdatePresenceForIdleBusy failed: " + e.Message);
            }           
        }

        /// <summary>
        /// Aligns a newly attached, non-busy headset with presence. Current DND turns the busylight
        /// on. ONLINE, or AWAY past the idle threshold, becomes DND when the device is idle busy
        /// and no calls exist.
        /// </summary>
        private void UpdatePresenceBasedOnSoftphoneAvailability()
        {            
            try
            {
                if (IsSoftphoneAvailable())
                {
                    // Activate only when Skype presence is DND
                    if (headset.IsSetBusylightSupported && SetPresenceEnabled && skypePresence == "DND")
                    {
                        if (headset.IsLocked)
                        {                                                     
                             headset.SetBusylightState(true);
                             isPresenceChangedInIdleMode = true;
                        }
                        else if (headset.Lock())
                        {
                            headset.SetBusylightState(true);
                            isPresenceChangedInIdleMode = true;
                            headset.Unlock();
                        }
                    }
                    else if ((skypePresence == "ONLINE") || (skypePresence == "AWAY" && isThresholdTimeDelayCrossed))
                    {
                        if (isDeviceIdleBusy && (Call.NumberOfCalls() == 0))
                        {
                            softphone.SendMessage("SET USERSTATUS DND");
                            isPresenceChangedInIdleMode = true;
                        }
                    }                   
                }                
            }
            catch (Exception e)
            {
                Logger.Write("SKYPE UpdatePresenceBasedOnSoftphoneAvailability exception: " + e.Message);                
            }            
        }

        /// <summary>
        /// Works on the keypad buffer field rather than a parameter, and returns the trimmed copy
        /// without changing the field. An empty buffer gives "".
        /// </summary>
        public string SpeedDialCleanup()
        {
            if (currentPhoneKeys.Length > 0)
            {
                string newPhoneKeys = "";
                bool plusFound = false;
                for (int i = 0; i < currentPhoneKeys.Length; i++)
                {
                    // Every character after the first '+' is skipped. For example, "12+3+45"
                    // yields "12+".
                    if (plusFound == false)
                    {
                        newPhoneKeys += currentPhoneKeys[i].ToString();
                    }
                    // Updated after the append, so the first '+' itself is kept.
                    plusFound |= currentPhoneKeys[i] == '+';
                }
                return newPhoneKeys;
            }
            return "";
        }

        /// <summary>
        /// A held call counts as active only when the headset cannot show hold. For example, with
        /// only a held call, a headset with hold support gets false and drops the hook, while one
        /// without support keeps it up.
        /// </summary>
        private bool AnyCallsActive()
        {
            // Consider calls that are in-progress or pending in-progress as active.            
            bool inProgress = Call.FindCall(CallState.InProgress) != null;
            bool inProgressPending = Call.FindCall(CallState.InProgressPending) != null || Call.FindCall(CallState.IncomingRingInProgressPending) != null;
            bool outgoingRing = Call.FindCall(CallState.OutgoingRing) != null;
            bool onHold = Call.FindCall(CallState.OnLocalHold) != null;

            if (headset != null && headset.IsCallOnHoldSupported)
            {
                return inProgress || inProgressPending || outgoingRing;
            }
            return inProgress || inProgressPending || outgoingRing || onHold;
        }

        private void ResetState()
        {
            redialPending = false;
            // UNKNOWN matches none of the presence rules, so no presence command is sent until the
            // softphone reports a real status.
            skypePresence = "UNKNOWN";
        }

        public void StatusTrace()
        {
            Logger.Write("SKYPE No. of calls: " + Call.NumberOfCalls());
            foreach (Call call in Call.GetAllCalls())
            {
                Logger.Write("SKYPE " + call.ToString());
            }
        }

        private void SetOnHookDelayed(object state)
        {
            // Stops itself so that it runs once per arming.
            onHookTimer.Change(Timeout.Infinite, Timeout.Infinite);
            if (headset == null)
                return;
            // The hook is changed only while this instance still owns the headset.
            if (!headset.IsLocked)
            {
                Logger.Write("SKYPE SetOnHookDelayed : Device not locked!");
                return;
            }
            Logger.Write("SKYPE Setting hook switch = false delayed");

            headset.SetHookState(false);
        }

        private void OffHookEventWindowExpired(object state)
        {
            // Closes the window opened on an on-hook press. A later off-hook also closes it
            // directly.
            offHookEventWindowTimer.Change(Timeout.Infinite, Timeout.Infinite);
            offHookEventWindowOpen = false;
            Logger.Write("SKYPE Off-hook event window closed");
        }

        // Return true if thershold timer value is crossed
        private bool IsSystemIdle()
        {
            int elapsedTime                        = 0;
            int idleTime                           = 0;
            Win32API.LASTINPUTINFO lastInPut;
            lastInPut                              = new Win32API.LASTINPUTINFO();            

            // Total elsapsed time
            elapsedTime                            = Environment.TickCount;           
            // GetLastInputInfo requires cbSize to be set to the structure size before the call.
            lastInPut.cbSize                       = (uint)Marshal.SizeOf(lastInPut);
            lastInPut.dwTime                       = 0;

            // Get the last input ticker value
            if (Win32API.GetLastInputInfo (ref lastInPut))
            {
                int lastInPutTick = (int)lastInPut.dwTime;
                // Both values are millisecond tick counts since boot. For example, now 100000 and
                // last input 94000 give 6000, which is above the threshold. If the call fails,
                // idleTime stays 0 and the result is false.
                idleTime = elapsedTime - lastInPutTick;
            }           
            return idleTime > THRESHOLD_TIME_DELAY_MS;
        }

        private void UpdateSkypePresenceOnLineBusy(object state)
        {
            // The timer was armed as periodic, so it is stopped first, making the recheck
            // one-shot.
            waitForLineBusyTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // Reapplies the stored line-busy state after a call ends: DND while busy, or a revert
            // once idle.
            UpdateSkypePresence(isDeviceBusy);
        }

        private void SystemEventPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {            
            // Only suspend is handled. Busy is cleared so that the first presence report after
            // wake-up can sign back to ONLINE.
            if(e.Mode == PowerModes.Suspend)
            {               
                isPowerModeChanged        = true;                
                isDeviceBusy              = false;
            }
        }

        private void UpdatePresenceOnPowerModeChange(string newSkypePresenceStatus)
        {            
            // After wake-up, a switch from OFFLINE to DND with neither busy state set becomes
            // ONLINE. This also clears isPowerModeChanged, so the busylight step below is skipped.
            if(skypePresence == "OFFLINE"  && 
                newSkypePresenceStatus == "DND" && 
                !isDeviceBusy              && 
                !isDeviceIdleBusy
                )            
            {                
                softphone.SendMessage("SET USERSTATUS ONLINE");   // SIGN IN                
                isSkypePresenceChanged = false;                
                isPowerModeChanged     = false;                
            }

            // Otherwise, a DND after wake-up turns the busylight on when supported and enabled. If
            // the lock fails, the flag stays set and the next report tries again.
            if(isPowerModeChanged && headset != null && 
               newSkypePresenceStatus == "DND" &&
               headset.IsSetBusylightSupported && 
               SetPresenceEnabled)
            {               
                if (headset.IsLocked)
                {
                    headset.SetBusylightState(true);
                    isPresenceChangedInIdleMode = true;
                    isPowerModeChanged = false;
                }
                else if (headset.Lock())
                {                    
                    headset.SetBusylightState(true);
                    isPresenceChangedInIdleMode = true;
                    isPowerModeChanged = false;
                    headset.Unlock();
                }
            }
        }

        /// <summary>
        /// Reconciles presence with the device after sign-in or network return. Each of its two
        /// pairs of rules either undoes a DND this class set or sets DND again, first for line busy
        /// and then for idle busy.
        /// </summary>
        private void UpdateSkypePresenceOnSignedInAndNetworkPlugIn(string newSkypePresenceStatus)
        {            
            // Undoes a line-busy DND once the device is no longer busy.
            if(isSkypePresenceChanged       && 
               newSkypePresenceStatus == "DND" && 
               !isDeviceBusy)
            {                
                softphone.SendMessage("SET USERSTATUS ONLINE");                
                isSkypePresenceChanged = false;
            }
            else if(newSkypePresenceStatus == "ONLINE" && 
                    isDeviceBusy               && 
                    Call.NumberOfCalls() == 0  )
            {                                
                // The device became busy while signed out: DND is applied now, if there are no
                // calls.
                softphone.SendMessage("SET USERSTATUS DND");
                isSkypePresenceChanged = true;
            }

            // Undoes an idle-busy DND once idle busy has ended.
            if(isPresenceChangedInIdleMode    &&
               !isDeviceIdleBusy &&
               newSkypePresenceStatus == "DND")
            {                
                    softphone.SendMessage("SET USERSTATUS ONLINE");                    
                    isPresenceChangedInIdleMode = false;
            }            
            else if(newSkypePresenceStatus == "ONLINE" && isDeviceIdleBusy)
            {                
                // The device is still idle busy: DND is applied again and marked as set by the
                // idle-busy path.
                softphone.SendMessage("SET USERSTATUS DND");
                isPresenceChangedInIdleMode = true;
            }            
        }
    }
}
