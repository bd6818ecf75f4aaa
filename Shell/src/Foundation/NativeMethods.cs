using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Shell.Foundation
{
    /// <summary>
    /// user32 calls of the window chrome.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}
