/*
 * Attaches to a running Skype client through its window-message control API: it broadcasts a
 * registered discover message, records the client window that replies with an attach status, and
 * then exchanges text commands with it as WM_COPYDATA. SendMessage marshals outgoing commands onto
 * the main form's thread, where each transmission happens. Incoming text is copied into a queue
 * and drained by a background thread, which parses it and reports call, device, mute and presence
 * events to the call manager and main form. A timer pings Skype to keep checking the link and to
 * retry discovery while the client is not attached.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Practices.EnterpriseLibrary.Logging;
namespace SkypeDriver
{
    #region Skype API support

    /// <summary>
    /// Lifecycle: the constructor starts the receive thread, Connect stores the window handle and
    /// call manager, window messages are passed to FilterMessage, and Dispose uses the call
    /// manager, so Connect must have run before it.
    /// </summary>
    class Skype : ISoftphone, IDisposable
    {
        private delegate void SkypeSenderDelegate(string message);

        private MainForm mainForm;
        private CallManager callManager;
        /// <summary>
        /// Skype's window handle from the attach reply; 0 means not attached, and then
        /// SkypeMessageSender sends nothing.
        /// </summary>
        private Int32 skypeWindowHandle;
        /// <summary>
        /// Stays zero until Connect, and FilterMessage handles nothing until then.
        /// </summary>
        private IntPtr ourWindowHandle = IntPtr.Zero;
        /// <summary>
        /// Stays empty until the tagged #INIT_COMPLETE reply arrives with a version.
        /// </summary>
        private string skypeVersion = "";
        private UTF8Encoding utf8Encoding;
        private System.Threading.Timer skypePingTimer;
        /// <summary>
        /// Counts queued messages so the receive thread sleeps while rxQueue is empty; its maximum
        /// of 1000 caps how many can be pending.
        /// </summary>
        private Semaphore rxQueueSemaphore;
        private Queue<string> rxQueue;
        private Thread rxThread;
        /// <summary>
        /// Read by the receive thread without a lock; Dispose sets it and then wakes the thread so
        /// it sees the flag.
        /// </summary>
        private bool stopRxThread;
        private SkypeSenderDelegate skypeSenderDelegate;

        // Control API message identifiers for dynamic message registration
        public int SkypeControlAPIDiscoverMsgId;
        public int SkypeControlAPIAttachMsgId;

        // Attach return values
        const int SKYPECONTROLAPI_ATTACH_SUCCESS = 0;
        const int SKYPECONTROLAPI_ATTACH_PENDING_AUTHORIZATION = 1;
        const int SKYPECONTROLAPI_ATTACH_REFUSED = 2;
        const int SKYPECONTROLAPI_ATTACH_NOT_AVAILABLE = 3;
        /// <summary>
        /// Sent by Skype when its API becomes available, and also passed in locally to trigger a
        /// new discovery broadcast.
        /// </summary>
        const int SKYPECONTROLAPI_ATTACH_API_AVAILABLE = 0x8001;

        // Text messages
        public const string NOTCONNECTED = "Make sure {0} is running and you are logged in";
        public const string CONNECTED = "Connected";
        public const string REFUSED_CONNECTION = "Skype refused connection";
        public const string WAITING_FOR_AUTHORIZATION = "Waiting for Skype authorization";

        /// <summary>
        /// Once attached, a ping fires only after this long without any outgoing command, because
        /// every send reschedules the timer.
        /// </summary>
        const int SKYPE_PING_INTERVAL_MS = 15000;

        #region Constructor und Destructor
        internal Skype(MainForm mainForm)
        {
            this.mainForm = mainForm;
            this.utf8Encoding = new UTF8Encoding();

            // Register API message IDs used by Skype
            this.SkypeControlAPIDiscoverMsgId = Win32API.RegisterWindowMessage("SkypeControlAPIDiscover");
            this.SkypeControlAPIAttachMsgId = Win32API.RegisterWindowMessage("SkypeControlAPIAttach");

            // Create queues and delegates
            skypeSenderDelegate = new SkypeSenderDelegate(this.SkypeMessageSender);
            // Starts at zero, so WaitOne blocks until OnCopyData releases once per enqueued
            // message.
            rxQueueSemaphore = new Semaphore(0, 1000);
            rxQueue = new Queue<string>();

            // Start worker threads
            rxThread = new Thread(new ThreadStart(this.RxThreadWorker));
            // Background, so the thread never keeps the process alive; Dispose still asks it to
            // stop.
            rxThread.IsBackground = true;
            rxThread.Start();
        }

        /// <summary>
        /// FilterMessage and Dispose depend on the window handle and call manager stored here.
        /// </summary>
        internal void Connect(IntPtr ourWindowHandle, CallManager callManager)
        {
            // Save attributes
            this.ourWindowHandle = ourWindowHandle;
            this.callManager = callManager;

            mainForm.SkypeStatusChanged(false, NOTCONNECTED);

            // Create timer for pinging Skype
            TimerCallback ts = new TimerCallback(this.PingSkype);
            // An infinite due time leaves the timer dormant; it starts only through the Change
            // below or on a successful attach. PingSkype does not read the state object.
            skypePingTimer = new System.Threading.Timer(ts, "Hi there", Timeout.Infinite, SKYPE_PING_INTERVAL_MS);

            // Check availability
            IntPtr result = IntPtr.Zero;
            // A synchronous broadcast that waits up to 3000 ms and skips hung windows; a zero
            // result is taken to mean that no Skype client is present.
            Win32API.SendMessageTimeout(Win32API.HWND_BROADCAST,
                SkypeControlAPIDiscoverMsgId,
                ourWindowHandle.ToInt32(),
                0,
                Win32API.SendMessageTimeoutFlags.SMTO_ABORTIFHUNG,
                3000,
                out result);

            // If Skype did not respond, assume it's not running
            if (result == IntPtr.Zero)
            {
                // Start pinging it now and then to auto-attach
                skypePingTimer.Change(2000, 5000);
            }
        }

        public void Dispose()
        {
            callManager.ResetSkypePresence();
            // The reset is queued on this window, which closes next; send it while the ping timer
            // that SkypeMessageSender uses still exists.
            Application.DoEvents();

            skypePingTimer.Dispose();
            skypePingTimer = null;

            if (rxThread != null)
            {
                // The flag is set before the semaphore is released, so the woken thread sees it
                // and exits; Interrupt also breaks a blocking wait elsewhere, and the worker's
                // catch then sees the flag.
                stopRxThread = true;
                rxQueueSemaphore.Release();
                rxThread.Interrupt();
            }

            // OnCopyData checks this field for null, so a WM_COPYDATA that arrives after Dispose
            // is queued but no longer signalled.
            rxQueueSemaphore.Close();
            rxQueueSemaphore = null;
        }
        #endregion

        // Handle window messages coming from Skype
        public bool FilterMessage(ref System.Windows.Forms.Message m)
        {
            // Ignore if we weren't initialized properly
            if (ourWindowHandle == IntPtr.Zero)
                return false;

            // Returning true consumes the message. WM_COPYDATA gets Result 1 to acknowledge
            // receipt to the sender, and a discover message is consumed without further action.
            try
            {
                if (m.Msg == Win32API.WM_COPYDATA)
                {
                    OnCopyData(ref m);
                    m.Result = (IntPtr)1;
                    return true;
                }
                else if (m.Msg == SkypeControlAPIAttachMsgId)
                {
                    OnSkypeControlAPIAttach(m.WParam.ToInt32(), m.LParam.ToInt32());
                    m.Result = (IntPtr)1;
                    return true;
                }
                else if (m.Msg == SkypeControlAPIDiscoverMsgId)
                {
                    m.Result = (IntPtr)1;
                    return true;
                }
            }
            catch (Exception ex)
            {
                // A handler exception is logged and the method falls through to return false,
                // leaving the message to normal processing.
                Logger.Write("SKYPE FilterMessage exception: " + ex);
            }

            return false;
        }

        public string GetSkypeVersion()
        {
            return skypeVersion;
        }

        /// <summary>
        /// Returns false only when neither the per-user nor the machine-wide SkypePath value has
        /// text; a missing key (null) and a missing value (default "") both count as empty. Any
        /// registry error, including a non-string value failing the cast, yields true.
        /// </summary>
        public static bool IsSkypeInstalled()
        {
            try
            {
                if (string.IsNullOrEmpty((string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Skype\\Phone", "SkypePath", "")) &&
                    string.IsNullOrEmpty((string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Skype\\Phone", "SkypePath", "")))
                        return false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        // Attach/Deattach from Skype API
        bool OnSkypeControlAPIAttach(int wParam, int lParam)
        {
            // Old and new handles are compared after the switch: a drop to 0 reports the lost
            // connection, and a rise from 0 sends the startup commands. Example: while attached,
            // NOT_AVAILABLE sets the handle to 0, so SkypeConnectionLost runs once.
            Int32 oldSkypeWindowHandle = skypeWindowHandle;

            switch (lParam)
            {
                case SKYPECONTROLAPI_ATTACH_SUCCESS:
                    // For attach messages, wParam carries Skype's window handle, which later
                    // WM_COPYDATA senders must match.
                    skypeWindowHandle = wParam;
                    skypePingTimer.Change(SKYPE_PING_INTERVAL_MS, SKYPE_PING_INTERVAL_MS);
                    mainForm.SkypeStatusChanged(true, CONNECTED);
                    break;
                case SKYPECONTROLAPI_ATTACH_PENDING_AUTHORIZATION:
                    skypeWindowHandle = 0;
                    mainForm.SkypeStatusChanged(false, WAITING_FOR_AUTHORIZATION);
                    break;
                case SKYPECONTROLAPI_ATTACH_REFUSED:
                    skypeWindowHandle = 0;
                    mainForm.SkypeStatusChanged(false, REFUSED_CONNECTION);
                    break;
                case SKYPECONTROLAPI_ATTACH_NOT_AVAILABLE:
                    skypeWindowHandle = 0;
                    mainForm.SkypeStatusChanged(false, NOTCONNECTED);
                    break;
                case SKYPECONTROLAPI_ATTACH_API_AVAILABLE:
                    // Register with Skype
                    if (skypeWindowHandle == 0)
                    {
                        mainForm.SkypeStatusChanged(false, NOTCONNECTED);
                        Win32API.PostMessage(Win32API.HWND_BROADCAST, SkypeControlAPIDiscoverMsgId, ourWindowHandle.ToInt32(), 0);
                    }
                    break;
            }

            if (oldSkypeWindowHandle != 0 && skypeWindowHandle == 0)
            {
                callManager.SkypeConnectionLost();
            }
            else if (oldSkypeWindowHandle == 0 && skypeWindowHandle != 0)
            {
                // SendMessage posts to the UI thread in order, so Skype receives these four
                // commands in this order.
                SendMessage("PROTOCOL 5");
                // Query the audio devices and subscribe to changes
                SendMessage("GET AUDIO_IN");
                SendMessage("GET AUDIO_OUT");

                // Query the skype api version and signal that the initialization
                // has been completed.
                SendMessage("#INIT_COMPLETE GET SKYPEVERSION");
            }

            return true;
        }

        // Send message to Skype. The actual transmission
        // may be delayed.
        public void SendMessage(string message)
        {
            // BeginInvoke posts to the main form's thread and returns at once, so callers on the
            // timer and receive threads never block; the form's handle must already exist for
            // BeginInvoke to succeed.
            mainForm.BeginInvoke(skypeSenderDelegate, new object[] { message });
        }

        private void SkypeMessageSender(string message)
        {
            // While unattached, every message is dropped, except that a PING restarts discovery;
            // this is how the ping timer retries attaching.
            if (skypeWindowHandle == 0)
            {
                if (message == "PING")
                {
                    OnSkypeControlAPIAttach(0, SKYPECONTROLAPI_ATTACH_API_AVAILABLE);
                }
                return;
            }

            // Any outgoing command postpones the next ping by a full interval, so pings only fill
            // idle periods.
            skypePingTimer.Change(SKYPE_PING_INTERVAL_MS, SKYPE_PING_INTERVAL_MS);

            Win32API.CopyDataStruct cds = new Win32API.CopyDataStruct();
            cds.dwData = 0;
            // One extra for a terminating null, so "PING" gives a cbData of 5.
            cds.cbData = message.Length + 1;
            cds.data = message;

            if (Win32API.SendMessage(
                (IntPtr)skypeWindowHandle,
                Win32API.WM_COPYDATA,
                ourWindowHandle,
                ref cds) == IntPtr.Zero)
            {
                // Call to target failed, assume connection is gone
                skypeWindowHandle = 0;
                // The handle is zeroed before the attach call, so that call sees no transition;
                // SkypeConnectionLost therefore runs only here, and discovery then restarts.
                callManager.SkypeConnectionLost();
                OnSkypeControlAPIAttach(0, SKYPECONTROLAPI_ATTACH_API_AVAILABLE);
            }

            // PING stays out of the log because it repeats at every interval.
            if (message != "PING")
            {
                Logger.Write("SKYPE To Skype: " + message);
            }
        }

        private void OnCopyData(ref Message m)
        {
            // wParam holds the sender's window handle, and copies from any window other than the
            // recorded Skype window are dropped.
            if (m.WParam.ToInt32() != skypeWindowHandle)
            {
                return;
            }

            Win32API.COPYDATASTRUCT cds = (Win32API.COPYDATASTRUCT)m.GetLParam(typeof(Win32API.COPYDATASTRUCT));
            IntPtr data = cds.lpData;
            byte[] actualData = new byte[cds.cbData];
            Marshal.Copy(data, actualData, 0, cds.cbData);
            // cbData includes the trailing null, so the last byte is excluded: "PONG" arrives as 5
            // bytes and decodes to 4 characters.
            string msg = this.utf8Encoding.GetString(actualData, 0, cds.cbData - 1);

            // Locks the same SyncRoot the receive thread locks to dequeue, because Queue<T> is not
            // thread-safe.
            lock (((ICollection)rxQueue).SyncRoot)
            {
                rxQueue.Enqueue(msg);
            }

            // One release per enqueued message keeps the semaphore count equal to the queue
            // length.
            if (rxQueueSemaphore != null) rxQueueSemaphore.Release();
        }

        private void SkypeMessageReceiver(string message)
        {
            // Matching uses this upper-cased copy, while device and display names are cut from the
            // original message so their case is kept.
            string msg = message.ToUpper();

            // Connection to Skype was terminated? The detach is handled on the UI thread, like
            // every other change of the client's window handle.
            if (msg.Contains("CONNSTATUS LOGGEDOUT"))
            {
                mainForm.BeginInvoke(new Action(() => OnSkypeControlAPIAttach(0, SKYPECONTROLAPI_ATTACH_NOT_AVAILABLE)));
                return;
            }

            // These frequent or bulky notifications are still processed; they are only left out of
            // the log.
            if (!msg.Equals("PONG") &&
                !msg.Contains("DURATION") &&
                !msg.Contains("VAA_INPUT_STATUS") &&
                !msg.Contains("VIDEO_STATUS") &&
                !msg.StartsWith("CONTACTS ") &&
                !msg.StartsWith("CHAT") &&
                !msg.StartsWith("GROUP ")
                )
            {
                Logger.Write("SKYPE From Skype: " + message);
            }

            // Splits on any whitespace and drops empty entries, so repeated spaces don't create
            // empty words.
            string[] words = msg.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);

            if (words.Length == 0)
                return;

            switch (words[0])
            {
                case "AUDIO_IN":
                    // Example: "AUDIO_IN Headset Mic (X 20)" gives idx 0, and Substring(9) keeps
                    // everything after the keyword and one space. The input device name drives
                    // call-control selection, while AUDIO_OUT drives the audio device.
                    if (words.Length >= 2)
                    {
                        //AUDIO_IN <DeviceName>
                        int idx = message.IndexOf("AUDIO_IN");
                        string sdevicename = message.Substring(idx + 9);

                        mainForm.SkypeCallControlDeviceChanged(sdevicename);
                    }
                    return;
                case "AUDIO_OUT":
                    if (words.Length >= 2)
                    {
                        //AUDIO_OUT <DeviceName>
                        int idx = message.IndexOf("AUDIO_OUT");
                        string sdevicename = message.Substring(idx + 10);

                        mainForm.SkypeAudioDeviceChanged(sdevicename);
                    }
                    return;
                case "#INIT_COMPLETE":
                    // Skype repeats the #INIT_COMPLETE tag on its reply, so "#INIT_COMPLETE
                    // SKYPEVERSION v" stores words[2]; SkypeConnectionEstablished is called
                    // whatever the reply holds.
                    if (words.Length == 3)
                    {
                        
                        if (words[1] == "SKYPEVERSION")
                        {
                            skypeVersion = words[2];
                        }
                    }
                    callManager.SkypeConnectionEstablished();
                    return;
                case "ERROR":
                    Logger.Write("SKYPE Skype returned ERROR");
                    return;
                case "CALL":
                    // Example: "CALL 42 STATUS RINGING" gives id 42 and reaches
                    // FromSkypeCallRinging(42). A non-numeric id makes int.Parse throw;
                    // RxThreadWorker logs it and moves on to the next message.
                    if (words.Length >= 4)
                    {
                        int id;
                        id = int.Parse(words[1]);
                        string callProperty = words[2];
                        string propertyValue = words[3];

                        // CALL prefix matches
                        if (callProperty == "STATUS")
                        {
                            // Status update
                            switch (propertyValue)
                            {
                                case "ROUTING":
                                    callManager.FromSkypeCallRouting(id);
                                    break;
                                case "RINGING":
                                    callManager.FromSkypeCallRinging(id);
                                    break;
                                case "INPROGRESS":
                                    callManager.FromSkypeCallInProgress(id);
                                    break;
                                // Every terminal status, including UNKNOWN, is reported as a
                                // finished call.
                                case "FINISHED":
                                case "MISSED":
                                case "CANCELLED":
                                case "FAILED":
                                case "REFUSED":
                                case "BUSY":
                                case "UNKNOWN":
                                    callManager.FromSkypeCallFinished(id);
                                    break;
                                case "LOCALHOLD":
                                    callManager.FromSkypeCallOnLocalHold(id);
                                    break;
                                case "REMOTEHOLD":
                                    callManager.FromSkypeCallOnRemoteHold(id);
                                    break;
                            }
                        }
                        else if (callProperty == "PARTNER_HANDLE")
                        {
                            // Partner handle, such as a username or a phone number
                            callManager.FromSkypePartnerHandle(id, propertyValue);
                        }
                        else if (callProperty == "PARTNER_DISPNAME")
                        {
                            // Partner display name
                            try
                            {
                                int idx;

                                // Adding 17 skips the 16-letter keyword and one space, keeping the
                                // display name's original case and inner spaces, which words[3]
                                // would cut off at the first space.
                                idx = message.IndexOf("PARTNER_DISPNAME");
                                string dispname = message.Substring(idx + 17);
                                callManager.FromSkypePartnerDisplayName(id, dispname);
                            }
                            catch (Exception) // Silently ignore any exception which may happen
                            {
                                // due to unexpected missing attributes in the answer
                            }
                        }
                        else if (callProperty == "CONF_ID")
                        {
                            // Conference ID
                            int conferenceId = int.Parse(propertyValue);
                            // An id of 0 isn't reported, so only calls that belong to a conference
                            // reach FromSkypeCallIsConference.
                            if (conferenceId > 0)
                            {
                                callManager.FromSkypeCallIsConference(id, conferenceId);
                            }
                        }
                    }

                    break;
                case "USERSTATUS":
                    if (words.Length >= 2)
                    {
                        // The status word is passed on upper-cased.
                        callManager.FromSkypePresenceChanged(words[1]);
                    }
                    break;
                case "#MUTE_BTN_PRESSED":
                    // A tagged reply such as "#MUTE_BTN_PRESSED MUTE ON" has the current state in
                    // words[2], and the opposite state is requested, which toggles mute.
                    if (words.Length >= 3)
                    {
                        if (words[2] == "ON")
                            SendMessage("SET MUTE OFF");
                        else
                            SendMessage("SET MUTE ON");
                    }
                    break;
                case "MUTE":
                    if (words.Length >= 2)
                    {
                        // "MUTE ON" gives true; any other value, such as OFF, gives false.
                        callManager.FromSkypeMicrophoneMute(words[1] == "ON");
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on a timer pool thread and only calls SendMessage, which moves the work to the UI
        /// thread.
        /// </summary>
        private void PingSkype(object state)
        {
            SendMessage("PING");
        }

        /// <summary>
        /// One WaitOne per message, so each wake dequeues exactly one entry. Exceptions from
        /// parsing or from a closed or interrupted semaphore are logged, and the loop ends only
        /// through stopRxThread.
        /// </summary>
        private void RxThreadWorker()
        {
            Logger.Write("SKYPE RxThread started");

            string message;
            ICollection ic = rxQueue;

            while (!stopRxThread)
            {
                try
                {
                    rxQueueSemaphore.WaitOne();
                    if (stopRxThread)
                    {
                        break;
                    }

                    lock (ic.SyncRoot)
                    {
                        message = rxQueue.Dequeue();
                    }

                    SkypeMessageReceiver(message);
                }
                catch (Exception ex)
                {
                    Logger.Write("SKYPE RxThreadWorker exception: " + ex.Message);

                    if (stopRxThread)
                    {
                        break;
                    }
                }
            }

            Logger.Write("SKYPE RxThread stopped");
        }
    }
    #endregion
}
