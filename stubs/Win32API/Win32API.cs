// Stand-in for the user32 calls of the Skype driver (SkypeDriver.Win32API: RegisterWindowMessage,
// SendMessageTimeout, PostMessage, SendMessage with WM_COPYDATA, GetLastInputInfo). Windows is not
// here: messages to a Windows Forms window of this process go through that window's message path
// (its WndProc, on its own thread); messages to and broadcasts for the Skype client go to the
// client's stand-in (SkypeApiStandIn.SkypeClient), which registers itself here as a window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace SkypeDriver
{
    public static class Win32API
    {
        public const int WM_COPYDATA = 0x004A;

        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [Flags]
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0,
            SMTO_BLOCK = 0x1,
            SMTO_ABORTIFHUNG = 0x2,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x8
        }

        /// <summary>
        /// WM_COPYDATA as a sender fills it in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyDataStruct
        {
            public int dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPStr)]
            public string data;
        }

        /// <summary>
        /// WM_COPYDATA as the receiving window reads it from lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// A window procedure of a window outside Windows Forms: (message, wParam, lParam, the text of
        /// a WM_COPYDATA message) gives the message's result.
        /// </summary>
        internal delegate IntPtr WindowProcedure(int msg, IntPtr wParam, IntPtr lParam, string copyData);

        private static readonly Dictionary<string, int> registeredMessages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<IntPtr, WindowProcedure> windows = new Dictionary<IntPtr, WindowProcedure>();
        private static int nextWindowHandle = 0x7E000010;
        private const int SEND_TIMEOUT_MS = 3000;

        // No keyboard or mouse input reaches the windows of this process here, so the last input
        // is the moment the stand-in was loaded.
        private static readonly int lastInputTick = Environment.TickCount;

        public static int RegisterWindowMessage(string lpString)
        {
            lock (registeredMessages)
            {
                int id;
                if (!registeredMessages.TryGetValue(lpString, out id))
                {
                    id = 0xC000 + registeredMessages.Count;
                    registeredMessages.Add(lpString, id);
                }
                return id;
            }
        }

        public static IntPtr SendMessageTimeout(IntPtr hWnd, int msg, int wParam, int lParam, SendMessageTimeoutFlags fuFlags, int uTimeout, out IntPtr lpdwResult)
        {
            lpdwResult = IntPtr.Zero;
            var procedures = Targets(hWnd).ToList();
            foreach (var procedure in procedures)
            {
                var result = procedure(msg, new IntPtr(wParam), new IntPtr(lParam), null);
                if (result != IntPtr.Zero)
                    lpdwResult = result;
            }

            if (hWnd == HWND_BROADCAST || procedures.Count > 0)
                return new IntPtr(1);

            var control = Control.FromHandle(hWnd);
            if (control == null)
                return IntPtr.Zero;
            lpdwResult = Deliver(control, msg, new IntPtr(wParam), () => new IntPtr(lParam), null, true);
            return new IntPtr(1);
        }

        public static bool PostMessage(IntPtr hWnd, int msg, int wParam, int lParam)
        {
            var procedures = Targets(hWnd).ToList();
            foreach (var procedure in procedures)
            {
                ThreadPool.QueueUserWorkItem(state => procedure(msg, new IntPtr(wParam), new IntPtr(lParam), null));
            }

            if (hWnd == HWND_BROADCAST || procedures.Count > 0)
                return true;

            var control = Control.FromHandle(hWnd);
            if (control == null)
                return false;
            Deliver(control, msg, new IntPtr(wParam), () => new IntPtr(lParam), null, false);
            return true;
        }

        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyDataStruct lParam)
        {
            WindowProcedure procedure;
            lock (windows)
            {
                windows.TryGetValue(hWnd, out procedure);
            }
            if (procedure != null)
                return procedure(msg, wParam, IntPtr.Zero, lParam.data);

            var control = Control.FromHandle(hWnd);
            if (control == null)
                return IntPtr.Zero;

            // The receiver reads a COPYDATASTRUCT at lParam and cbData bytes at its lpData, the text
            // in UTF-8 with its terminating null, valid while the message is handled.
            byte[] bytes = Encoding.UTF8.GetBytes((lParam.data ?? string.Empty) + "\0");
            int dwData = lParam.dwData;
            return Deliver(control, msg, wParam, () =>
            {
                IntPtr data = Marshal.AllocHGlobal(bytes.Length);
                Marshal.Copy(bytes, 0, data, bytes.Length);
                IntPtr cds = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(COPYDATASTRUCT)));
                Marshal.StructureToPtr(new COPYDATASTRUCT { dwData = new IntPtr(dwData), cbData = bytes.Length, lpData = data }, cds, false);
                return cds;
            }, cds =>
            {
                Marshal.FreeHGlobal(((COPYDATASTRUCT)Marshal.PtrToStructure(cds, typeof(COPYDATASTRUCT))).lpData);
                Marshal.FreeHGlobal(cds);
            }, true);
        }

        public static bool GetLastInputInfo(ref LASTINPUTINFO plii)
        {
            if (plii.cbSize != (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)))
                return false;
            plii.dwTime = (uint)lastInputTick;
            return true;
        }

        internal static IntPtr CreateWindow(WindowProcedure procedure)
        {
            lock (windows)
            {
                var handle = new IntPtr(nextWindowHandle);
                nextWindowHandle += 0x10;
                windows.Add(handle, procedure);
                return handle;
            }
        }

        internal static void DestroyWindow(IntPtr handle)
        {
            lock (windows)
            {
                windows.Remove(handle);
            }
        }

        private static IEnumerable<WindowProcedure> Targets(IntPtr hWnd)
        {
            lock (windows)
            {
                if (hWnd == HWND_BROADCAST)
                    return windows.Values.ToList();
                WindowProcedure procedure;
                return windows.TryGetValue(hWnd, out procedure) ? new[] { procedure } : new WindowProcedure[0];
            }
        }

        /// <summary>
        /// Hands the message to the window's procedure on the window's thread: waiting for its
        /// result (sent), or queued behind the window's other messages (posted). A window whose
        /// thread no longer runs its message loop is closed: a message sent to it fails after
        /// SEND_TIMEOUT_MS, as to a window that no longer exists.
        /// </summary>
        private static IntPtr Deliver(Control control, int msg, IntPtr wParam, Func<IntPtr> makeLParam, Action<IntPtr> releaseLParam, bool send)
        {
            IntPtr result = IntPtr.Zero;
            Action wndProc = () =>
            {
                IntPtr lParam = makeLParam();
                try
                {
                    var message = Message.Create(control.Handle, msg, wParam, lParam);
                    control.WindowTarget.OnMessage(ref message);
                    result = message.Result;
                }
                finally
                {
                    releaseLParam?.Invoke(lParam);
                }
            };

            try
            {
                if (send && !control.InvokeRequired)
                {
                    wndProc();
                    return result;
                }
                var handled = control.BeginInvoke(wndProc);
                if (send && !handled.AsyncWaitHandle.WaitOne(SEND_TIMEOUT_MS))
                    return IntPtr.Zero;
            }
            catch (Exception)
            {
                // A window that is closed or being closed takes no more messages.
            }
            return result;
        }
    }
}
