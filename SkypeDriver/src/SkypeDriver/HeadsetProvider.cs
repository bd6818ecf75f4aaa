/*
 * Tracks plugged-in telephony headsets and picks which one serves as the softphone's call-control
 * device and which as its audio device, by testing whether the name the softphone reports contains
 * a headset's name. DeviceAdded and DeviceRemoved maintain the device list, and the name setters
 * store the softphone's names; both arm a one-shot timer whose tick runs the two selection passes
 * on a pool thread. The chosen call-control device is handed to the call manager, and its button
 * and state events are forwarded there. The list and the current selections change only under
 * deviceLock, and Start sets the stored names to empty strings instead of null before any
 * selection pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FenlarioTelephonyApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using UsbDeviceInfo;

namespace SkypeDriver
{
    /// <summary>
    /// Owns every ITelephonyDevice it creates in DeviceAdded: each one is disposed either when it
    /// is removed or when the provider is reset.
    /// </summary>
    class HeadsetProvider
    {
        /// <summary>
        /// Serializes the selection passes, list changes, resets and device event handlers; at
        /// least the timer tick runs on a pool thread, so without the lock these could overlap.
        /// </summary>
        private readonly object deviceLock = new object();
        /// <summary>
        /// Last call-control name reported by the softphone; it is null until Start or a reset sets
        /// it to empty, and a pass matches a device when this string contains the device's Name.
        /// </summary>
        private string softphoneCallControlDeviceName;
        private string softphoneAudioDeviceName;
        /// <summary>
        /// Each current device is either a member of availableDevices or null, and is compared by
        /// reference to detect a change of selection.
        /// </summary>
        private ITelephonyDevice currentCallControlDevice;
        private ITelephonyDevice currentAudioDevice;
        private IHeadsetStatus headsetStatus;
        private ICallManager callManager;
        /// <summary>
        /// Created disarmed, with infinite due time and period; each Change call schedules one
        /// tick, so a burst of name or device changes inside the delay collapses into a single
        /// selection run.
        /// </summary>
        private System.Threading.Timer deviceSelectionTimer;
        /// <summary>
        /// Kept in insertion order, so when several headsets match a name, FirstOrDefault picks the
        /// one attached earliest.
        /// </summary>
        private List<ITelephonyDevice> availableDevices;
        /// <summary>
        /// Set from outside; while it is false, button presses are forwarded only from a device
        /// whose IsLocked is true.
        /// </summary>
        public bool IsInFocus{ get; set; }

        public HeadsetProvider(IHeadsetStatus headsetStatus, ICallManager callManager)
        {
            this.headsetStatus = headsetStatus;
            this.callManager = callManager;

            availableDevices = new List<ITelephonyDevice>();
            deviceSelectionTimer = new System.Threading.Timer(DeviceSelectionTimerTick, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Both selections are cleared before any device is disposed, so headsetStatus and the call
        /// manager are told no device is in use before the device objects go away.
        /// </summary>
        private void ResetHeadsetProvider()
        {
            ResetAudioDevice();
            ResetCallControlDevice();
            // The dropped devices are released here, as DeviceRemoved can no longer find them.
            availableDevices.ForEach(device => device.Dispose());
            availableDevices.Clear();
        }

        #region Handle audio device

        /// <summary>
        /// Also empties the softphone's audio name, so later passes match nothing until a new name
        /// arrives; DeviceRemoved restores the name afterwards when it must keep it.
        /// </summary>
        private void ResetAudioDevice()
        {
            Logger.Write("SKYPE Reset AudioDevice");
            softphoneAudioDeviceName = string.Empty;
            currentAudioDevice = null;
            headsetStatus.AudioDeviceChanged(null);
        }

        /// <summary>
        /// The field is written outside deviceLock, and the selection itself runs about 10 ms later
        /// on the timer's thread.
        /// </summary>
        public void SetSoftphoneAudioDeviceName(string name)
        {
            softphoneAudioDeviceName = name;

            Logger.Write("SKYPE Softphone audio device name set to: " + name);
            deviceSelectionTimer.Change(10, Timeout.Infinite);
        }

        /// <summary>
        /// Example: a softphone name of "Headset Earphone (Model 20)" matches a device named "Model
        /// 20", because the test looks for the device name inside the softphone name. An empty
        /// softphone name matches only a device whose Name is empty.
        /// </summary>
        private void SelectHeadsetWithMatchingAudioName()
        {
            lock (deviceLock)
            {
                var newAudioDevice = availableDevices.Where(dev => softphoneAudioDeviceName.Contains(dev.Name)).FirstOrDefault();

                // No new selection
                if (newAudioDevice == null)
                {
                    // Only resets when something was selected, so repeated passes with no match
                    // don't notify headsetStatus again.
                    if (currentAudioDevice != null)
                    {
                        ResetAudioDevice();
                    }
                    return;
                }

                // No change in selection
                if (newAudioDevice == currentAudioDevice)
                {
                    return;
                }

                currentAudioDevice = newAudioDevice;
                Logger.Write(String.Format("SKYPE Using audio device {0}, FW ver: {1}, device path: {2}",
                        currentAudioDevice.Name, currentAudioDevice.FirmwareVersion, currentAudioDevice.UsbDevicePath));
                // Only the name is reported here, unlike the call-control notification, which also
                // carries the USB path.
                headsetStatus.AudioDeviceChanged(currentAudioDevice.Name);
            }
        }

        #endregion

        #region Handle call control device

        /// <summary>
        /// Mirrors ResetAudioDevice, but also passes null to the call manager's SetHeadset,
        /// matching the null device reported to headsetStatus.
        /// </summary>
        private void ResetCallControlDevice()
        {
            Logger.Write("SKYPE Reset CallControlDevice");
            softphoneCallControlDeviceName = string.Empty;
            currentCallControlDevice = null;
            headsetStatus.CallControlDeviceChanged(null, null);
            callManager.SetHeadset(null);
        }

        /// <summary>
        /// Both setters share one timer, so setting both names within 10 ms leads to a single tick
        /// that selects both devices.
        /// </summary>
        public void SetSoftphoneCallControlDeviceName(string name)
        {
            softphoneCallControlDeviceName = name;

            Logger.Write("SKYPE Softphone call control device name set to: " + name);
            deviceSelectionTimer.Change(10, Timeout.Infinite);
        }

        /// <summary>
        /// Matches names like the audio pass; switching devices also moves the event subscriptions
        /// and clears the old device's indicators before the new device is handed to the call
        /// manager.
        /// </summary>
        private void SelectHeadsetWithMatchingCallControlName()
        {
            lock (deviceLock)
            {
                var newCallControlDevice = availableDevices.Where(dev => softphoneCallControlDeviceName.Contains(dev.Name)).FirstOrDefault();

                // No new selection
                if (newCallControlDevice == null)
                {
                    if (currentCallControlDevice != null)
                    {
                        ResetCallControlDevice();
                    }
                    return;
                }

                // No change in selection
                if (newCallControlDevice == currentCallControlDevice)
                {
                    return;
                }

                // Reset state on current call control device
                if (currentCallControlDevice != null)
                {
                    // Unsubscribe before clearing the indicators, so the resets are not fed back
                    // as button or state events, and whether or not the old device can be locked.
                    // Errors are ignored because the old device may already be unplugged.
                    try
                    {
                        currentCallControlDevice.ButtonInput -= OnButtonInput;
                        currentCallControlDevice.StateChanged -= OnStateChanged;
                        // The Set calls run only when Lock succeeds, and Unlock is called only in
                        // that case.
                        if (currentCallControlDevice.Lock())
                        {
                            currentCallControlDevice.SetMicrophoneMuted(false);
                            currentCallControlDevice.SetCallOnHold(false);
                            currentCallControlDevice.SetHookState(false);
                            currentCallControlDevice.SetRinger(false);
                            currentCallControlDevice.Unlock();
                        }
                    }
                    catch (Exception)
                    { }
                }

                currentCallControlDevice = newCallControlDevice;
                Logger.Write(String.Format("SKYPE Using call control device {0}, FW ver: {1}, device path: {2}",
                        currentCallControlDevice.Name, currentCallControlDevice.FirmwareVersion, currentCallControlDevice.UsbDevicePath));

                // Subscribing comes last, so any event forwarded from the new device arrives after
                // headsetStatus and callManager already know about it.
                headsetStatus.CallControlDeviceChanged(currentCallControlDevice.UsbDevicePath, currentCallControlDevice.Name);
                callManager.SetHeadset(currentCallControlDevice);

                // Monitor device input from the new device
                currentCallControlDevice.ButtonInput += OnButtonInput;
                currentCallControlDevice.StateChanged += OnStateChanged;
            }
        }

        #endregion

        /// <summary>
        /// Clears both selections and the device list, releasing its devices.
        /// </summary>
        public void Start()
        {
            // The reset runs under the lock, so no selection pass or event handler sees a
            // half-cleared list.
            lock (deviceLock)
            {
                Logger.Write("SKYPE HeadsetProvider started");
                ResetHeadsetProvider();
            }
        }

        public void Stop()
        {
            // Performs the same reset as Start; the timer and lock stay usable, so Start can
            // follow Stop.
            lock (deviceLock)
            {
                Logger.Write("SKYPE HeadsetProvider stopped");
                ResetHeadsetProvider();
                Logger.Write("SKYPE Disconnected...");
            }
        }

        #region USB Device noficiations

        /// <summary>
        /// Only Ringer and OffHook are forwarded, with their Value passed straight to the call
        /// manager; other states are logged and dropped. Exceptions from the call manager are
        /// logged so they don't propagate back to the device that raised the event.
        /// </summary>
        void OnStateChanged(object sender, StateChangeEventArgs args)
        {
            lock (deviceLock)
            {
                // A sender that isn't a telephony device only skips the log line; the state is
                // still forwarded.
                var device = sender as ITelephonyDevice;
                if (device != null)
                {
                    Logger.Write(String.Format("SKYPE " + device.Name + " state event: {0} = {1}", args.State, args.Value));
                }
                try
                {
                    switch (args.State)
                    {
                        case StateId.Ringer:
                            callManager.FromHeadsetLineBusyChanged(args.Value);
                            break;
                        case StateId.OffHook:
                            callManager.FromHeadsetIdleBusyChanged(args.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(String.Format("SKYPE OnStateChanged exception: " + ex));
                }
            }
        }

        /// <summary>
        /// Presses are forwarded only when IsInFocus is set or the sending device is locked. A null
        /// Value counts as pressed (true), the plus key always passes false, and Mute, Redial,
        /// Drop, Flash and ChamUp ignore Value.
        /// </summary>
        void OnButtonInput(object sender, ButtonInputEventArgs args)
        {
            lock (deviceLock)
            {
                var device = sender as ITelephonyDevice;
                // Unlike OnStateChanged, handling stops here for a non-device sender, because
                // IsLocked is read from the device below.
                if (device == null)
                    return;

                Logger.Write(string.Format("SKYPE {0} button event: {1} = {2} IsInFocus='{3}' IsLocked='{4}'", device.Name, args.Button, args.Value.GetValueOrDefault(true), IsInFocus, device.IsLocked));

                if (IsInFocus || device.IsLocked)
                {
                    try
                    {
                        switch (args.Button)
                        {
                            case ButtonId.OffHook:
                                callManager.FromHeadsetHookSwitch(args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.Mute:
                                callManager.FromHeadsetMicrophoneMute();
                                break;
                            case ButtonId.Redial:
                                callManager.FromHeadsetRedial();
                                break;
                            case ButtonId.Drop:
                                callManager.FromHeadsetRejectCall();
                                break;
                            case ButtonId.FlashRecall:
                                callManager.FromHeadsetFlash();
                                break;
                            case ButtonId.ChamUp:
                                callManager.FromHeadsetFireAlarm();
                                break;
                            case ButtonId.PhoneKey0:
                                callManager.FromHeadsetPhoneKeyNumber('0', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey1:
                                callManager.FromHeadsetPhoneKeyNumber('1', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey2:
                                callManager.FromHeadsetPhoneKeyNumber('2', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey3:
                                callManager.FromHeadsetPhoneKeyNumber('3', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey4:
                                callManager.FromHeadsetPhoneKeyNumber('4', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey5:
                                callManager.FromHeadsetPhoneKeyNumber('5', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey6:
                                callManager.FromHeadsetPhoneKeyNumber('6', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey7:
                                callManager.FromHeadsetPhoneKeyNumber('7', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey8:
                                callManager.FromHeadsetPhoneKeyNumber('8', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKey9:
                                callManager.FromHeadsetPhoneKeyNumber('9', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKeyStar:
                                callManager.FromHeadsetPhoneKeyNumber('*', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKeyPound:
                                callManager.FromHeadsetPhoneKeyNumber('#', args.Value.GetValueOrDefault(true));
                                break;
                            case ButtonId.PhoneKeyPlus:
                                callManager.FromHeadsetPhoneKeyNumber('+', false);
                                break;
                            case ButtonId.Clear:
                                callManager.FromHeadsetPhoneKeyClear(args.Value.GetValueOrDefault(true));
                                break;
                            default:
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Write(String.Format("SKYPE OnButtonInput exception: " + ex));
                    }
                }
                else
                {
                    Logger.Write("SKYPE button event ignored");
                }
            }
        }

        #endregion

        #region Headset selection
        
        /// <summary>
        /// Each pass takes deviceLock on its own, so a device event or list change can run between
        /// the two passes.
        /// </summary>
        private void DeviceSelectionTimerTick(object state)
        {
            // Check for change in call control device
            SelectHeadsetWithMatchingCallControlName();

            // Check for change in audio device
            SelectHeadsetWithMatchingAudioName();
        }

        #endregion

        #region USB device notifications
        public void DeviceAdded(UsbHidDeviceInfo deviceinfo)
        {
            lock (deviceLock)
            {
                // A null result makes this method throw to the caller with the list unchanged.
                ITelephonyDevice telephonyDevice = TelephonyDeviceFactory.CreateInstance(deviceinfo);
                if (telephonyDevice == null)
                {
                    throw new Exception("Unable to create instance");
                }

                Logger.Write("SKYPE Device attached: " + telephonyDevice.Name + ", device path: " + telephonyDevice.UsbDevicePath);

                availableDevices.Add(telephonyDevice);

                // A longer delay than the name setters use; each further attach within 100 ms
                // pushes the pass back again.
                deviceSelectionTimer.Change(100, Timeout.Infinite);
            }
        }

        public void DeviceRemoved(UsbHidDeviceInfo deviceinfo)
        {
            lock (deviceLock)
            {
                // Devices are matched by DeviceInstanceId; an unknown device leaves everything
                // untouched, including the line-busy notice below.
                ITelephonyDevice telephonyDevice = availableDevices.FirstOrDefault(device => device.DeviceInstanceId == deviceinfo.DeviceInstanceId);
                if (telephonyDevice != null)
                {
                    Logger.Write("SKYPE Device detached: " + telephonyDevice.Name + ", device path: " + telephonyDevice.UsbDevicePath);
                
                    availableDevices.Remove(telephonyDevice);
                    // Disposed at once; the current* fields still refer to it for the identity
                    // checks below.
                    telephonyDevice.Dispose();

                    // The softphone's device names stay, so that another headset of the same name
                    // is selected below.
                    if (telephonyDevice == currentCallControlDevice)
                    {
                        Logger.Write("SKYPE Current headset detached: " + telephonyDevice.Name);
                        string callControlDeviceName = softphoneCallControlDeviceName;
                        ResetCallControlDevice();
                        softphoneCallControlDeviceName = callControlDeviceName;
                    }

                    if (telephonyDevice == currentAudioDevice)
                    {
                        Logger.Write("SKYPE Current headset detached: " + telephonyDevice.Name);
                        string audioDeviceName = softphoneAudioDeviceName;
                        ResetAudioDevice();
                        softphoneAudioDeviceName = audioDeviceName;
                    }

                    // Try to find another matching headset on another thread.
                    if (availableDevices.Count > 0)
                    {
                        // Runs on pool threads through asynchronous delegate invocation; each call
                        // blocks on deviceLock until this method leaves it, so both passes see the
                        // final list.
                        new MethodInvoker(SelectHeadsetWithMatchingCallControlName).BeginInvoke(null, null);
                        new MethodInvoker(SelectHeadsetWithMatchingAudioName).BeginInvoke(null, null);
                    }

                    // Sent on every removal of a listed device, whether or not it was selected.
                    callManager.FromHeadsetLineBusyChanged(false);
                }
            }
        }
        #endregion
    }
}
