using System;
using System.Runtime.InteropServices;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Calls into user32 for window handling that WPF does not offer.
    /// </summary>
    public static class WinApi
    {
        const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Restores the window when it is minimised and brings it to the foreground.
        /// </summary>
        /// <param name="handle">The window's handle</param>
        public static void ShowToFront(IntPtr handle)
        {
            // Restoring only a minimised window keeps a maximised one maximised
            if (IsIconic(handle))
            {
                ShowWindow(handle, SW_RESTORE);
            }
            SetForegroundWindow(handle);
        }
    }
}
