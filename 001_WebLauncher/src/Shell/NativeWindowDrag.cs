/*
 * Starts a native window move by releasing mouse capture and sending the window a caption
 * left-button-down, so the system runs its own drag loop as though the title bar were pressed.
 */
using System;
using System.Runtime.InteropServices;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Starts a native window move from the caption position.
    /// </summary>
    internal static class NativeWindowDrag
    {
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static void Begin(IntPtr windowHandle)
        {
            // A zero handle sends nothing.
            if (windowHandle == IntPtr.Zero) return;

            // Releasing capture first lets the system's move loop take over the mouse.
            ReleaseCapture();
            SendMessage(windowHandle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }
    }
}
