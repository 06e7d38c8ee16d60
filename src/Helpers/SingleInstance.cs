using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Keeps the installer to one instance per session: a later start signals the first one to
    /// show itself and quits.
    /// </summary>
    public static class SingleInstance
    {
        static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        const string MutexName = "Local\\MeltaVex";

        /// <summary>
        /// The message that asks the first instance to show its window. Registered through user32,
        /// so only Windows may touch this class.
        /// </summary>
        public static readonly int WM_SHOWFIRSTINSTANCE = RegisterWindowMessage("WM_SHOWFIRSTINSTANCE|MeltaVex");

        static Mutex mutex;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Takes the named mutex.
        /// </summary>
        /// <returns>True when this is the first instance</returns>
        public static bool Start()
        {
            bool createdNew;
            Mutex created = new Mutex(true, MutexName, out createdNew);
            if (!createdNew)
            {
                created.Dispose();
                return false;
            }

            mutex = created;
            return true;
        }

        /// <summary>
        /// Asks the first instance to show its window.
        /// </summary>
        public static void ShowFirstInstance()
        {
            PostMessage(HWND_BROADCAST, WM_SHOWFIRSTINSTANCE, IntPtr.Zero, IntPtr.Zero);
        }

        /// <summary>
        /// Releases the mutex that Start took.
        /// </summary>
        public static void Stop()
        {
            if (mutex != null)
            {
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
        }
    }
}
