// Stand-in for the Skype desktop client as its desktop API (window messages) shows it: it answers
// the SkypeControlAPIDiscover broadcast by attaching to the window that sent it, takes API commands
// by WM_COPYDATA through Win32API, keeps its user status, mute and calls as the commands change
// them, and sends its replies and notifications back by WM_COPYDATA.
using System;
using System.Collections.Generic;
using System.Linq;
using SkypeDriver;

namespace SkypeApiStandIn
{
    public class SkypeClient : IDisposable
    {
        private const int SKYPECONTROLAPI_ATTACH_SUCCESS = 0;

        private readonly object sync = new object();
        private readonly int discoverMsgId = Win32API.RegisterWindowMessage("SkypeControlAPIDiscover");
        private readonly int attachMsgId = Win32API.RegisterWindowMessage("SkypeControlAPIAttach");
        private readonly Dictionary<int, CallInfo> calls = new Dictionary<int, CallInfo>();
        private readonly List<string> commands = new List<string>();
        private int nextCallId = 1000;

        public SkypeClient(string audioIn, string audioOut)
        {
            AudioIn = audioIn;
            AudioOut = audioOut;
            UserStatus = "ONLINE";
            Version = "7.40.0.104";
            Handle = Win32API.CreateWindow(WindowProcedure);
        }

        public IntPtr Handle { get; private set; }

        /// <summary>
        /// The window of the application attached to the API, or zero.
        /// </summary>
        public IntPtr AttachedWindow { get; private set; }

        public string AudioIn { get; set; }

        public string AudioOut { get; set; }

        public string Version { get; set; }

        public string UserStatus { get; private set; }

        public bool Mute { get; private set; }

        /// <summary>
        /// The commands the attached application sent, oldest first.
        /// </summary>
        public IList<string> Commands
        {
            get { lock (sync) return commands.ToList(); }
        }

        public string CallStatus(int callId)
        {
            lock (sync)
            {
                CallInfo call;
                return calls.TryGetValue(callId, out call) ? call.Status : null;
            }
        }

        /// <summary>
        /// A call comes in from the given partner and rings.
        /// </summary>
        public void IncomingCall(int callId, string partnerHandle, string partnerDisplayName)
        {
            lock (sync)
            {
                calls[callId] = new CallInfo { Status = "RINGING", PartnerHandle = partnerHandle, PartnerDisplayName = partnerDisplayName };
            }
            Notify("CALL " + callId + " STATUS RINGING");
        }

        /// <summary>
        /// The partner ends the call.
        /// </summary>
        public void RemoteHangUp(int callId)
        {
            SetCallStatus(callId, "FINISHED");
        }

        /// <summary>
        /// The user changes the status in the client.
        /// </summary>
        public void ChangeUserStatus(string status)
        {
            lock (sync)
            {
                UserStatus = status;
            }
            Notify("USERSTATUS " + status);
        }

        public void Dispose()
        {
            Win32API.DestroyWindow(Handle);
        }

        private IntPtr WindowProcedure(int msg, IntPtr wParam, IntPtr lParam, string copyData)
        {
            if (msg == discoverMsgId)
            {
                AttachedWindow = wParam;
                // Attachment succeeds at once in this stub, while Skype first posts a
                // pending-authorization status and sends success only after the user allows the
                // application.
                Win32API.PostMessage(wParam, attachMsgId, Handle.ToInt32(), SKYPECONTROLAPI_ATTACH_SUCCESS);
                return new IntPtr(1);
            }

            if (msg == Win32API.WM_COPYDATA && wParam == AttachedWindow && copyData != null)
            {
                lock (sync)
                {
                    commands.Add(copyData);
                }
                string reply = Execute(copyData);
                if (reply != null)
                    Notify(reply);
                return new IntPtr(1);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Carries out one API command and gives its reply. A command starting with "#id " gets its
        /// reply with the same prefix.
        /// </summary>
        private string Execute(string command)
        {
            string prefix = "";
            if (command.StartsWith("#"))
            {
                int space = command.IndexOf(' ');
                if (space < 0)
                    return "ERROR 2 Unknown command";
                prefix = command.Substring(0, space + 1);
                command = command.Substring(space + 1);
            }

            string[] words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string verb = words.Length > 0 ? words[0].ToUpperInvariant() : "";
            string reply;
            lock (sync)
            {
                if (verb == "PING")
                    reply = "PONG";
                else if (verb == "PROTOCOL" && words.Length == 2)
                    reply = "PROTOCOL " + Math.Min(int.Parse(words[1]), 8);
                else if (verb == "FOCUS" || (verb == "OPEN" && words.Length > 1))
                    reply = command;
                else if (verb == "CALL" && words.Length == 2)
                    return PlaceCall(words[1]);
                else if (verb == "GET" && words.Length >= 2)
                    reply = Get(words);
                else if (verb == "SET" && words.Length >= 3)
                    return Set(prefix, words);
                else
                    reply = "ERROR 2 Unknown command";
            }
            return reply == null ? prefix + "ERROR 7 GET: invalid WHAT" : prefix + reply;
        }

        private string Get(string[] words)
        {
            switch (words[1].ToUpperInvariant())
            {
                case "AUDIO_IN":
                    return "AUDIO_IN " + AudioIn;
                case "AUDIO_OUT":
                    return "AUDIO_OUT " + AudioOut;
                case "SKYPEVERSION":
                    return "SKYPEVERSION " + Version;
                case "USERSTATUS":
                    return "USERSTATUS " + UserStatus;
                case "MUTE":
                    return "MUTE " + (Mute ? "ON" : "OFF");
                case "CALL":
                    CallInfo call;
                    int callId;
                    if (words.Length != 4 || !int.TryParse(words[2], out callId) || !calls.TryGetValue(callId, out call))
                        return null;
                    string property = words[3].ToUpperInvariant();
                    string value = property == "STATUS" ? call.Status : property == "PARTNER_HANDLE" ? call.PartnerHandle : property == "PARTNER_DISPNAME" ? call.PartnerDisplayName : null;
                    return value == null ? null : "CALL " + callId + " " + property + " " + value;
            }
            return null;
        }

        private string Set(string prefix, string[] words)
        {
            switch (words[1].ToUpperInvariant())
            {
                case "USERSTATUS":
                    // Any status word is accepted as given in this stub, while Skype answers a
                    // status it does not know with an error.
                    UserStatus = words[2].ToUpperInvariant();
                    return prefix + "USERSTATUS " + UserStatus;
                case "MUTE":
                    Mute = words[2].ToUpperInvariant() == "ON";
                    return prefix + "MUTE " + (Mute ? "ON" : "OFF");
                case "CALL":
                    int callId;
                    if (words.Length < 5 || !int.TryParse(words[2], out callId) || !calls.ContainsKey(callId))
                        return prefix + "ERROR 11 Invalid call id";
                    string property = words[3].ToUpperInvariant();
                    if (property == "DTMF")
                        return prefix + "CALL " + callId + " DTMF " + words[4];
                    if (property != "STATUS")
                        return prefix + "ERROR 10 Invalid prop";
                    string status = words[4].ToUpperInvariant();
                    if (status == "ONHOLD")
                        status = "LOCALHOLD";
                    else if (status != "INPROGRESS" && status != "FINISHED")
                        return prefix + "ERROR 10 Invalid status";
                    calls[callId].Status = status;
                    // This stub drops a finished call, so a later GET CALL for it gives the
                    // invalid WHAT error; Skype keeps finished calls and still reports them with
                    // status FINISHED.
                    if (status == "FINISHED")
                        calls.Remove(callId);
                    return prefix + "CALL " + callId + " STATUS " + status;
            }
            return prefix + "ERROR 2 Unknown command";
        }

        private string PlaceCall(string target)
        {
            int callId = nextCallId++;
            calls[callId] = new CallInfo { Status = "ROUTING", PartnerHandle = target, PartnerDisplayName = target };
            return "CALL " + callId + " STATUS ROUTING";
        }

        private void SetCallStatus(int callId, string status)
        {
            lock (sync)
            {
                if (!calls.ContainsKey(callId))
                    return;
                if (status == "FINISHED")
                    calls.Remove(callId);
                else
                    calls[callId].Status = status;
            }
            Notify("CALL " + callId + " STATUS " + status);
        }

        private void Notify(string message)
        {
            var window = AttachedWindow;
            if (window == IntPtr.Zero)
                return;
            var cds = new Win32API.CopyDataStruct { dwData = 0, cbData = message.Length + 1, data = message };
            if (Win32API.SendMessage(window, Win32API.WM_COPYDATA, Handle, ref cds) == IntPtr.Zero)
                AttachedWindow = IntPtr.Zero;
        }

        private class CallInfo
        {
            public string Status;
            public string PartnerHandle;
            public string PartnerDisplayName;
        }
    }
}
