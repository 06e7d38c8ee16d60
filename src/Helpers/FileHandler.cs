using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace MeltaVex.Helpers
{
    public static class FileHandler
    {
        #region Restart Manager
        const int CCH_RM_SESSION_KEY = 32;
        const int CCH_RM_MAX_APP_NAME = 255;
        const int CCH_RM_MAX_SVC_NAME = 63;
        const int ERROR_SUCCESS = 0;
        const int ERROR_MORE_DATA = 234;

        [StructLayout(LayoutKind.Sequential)]
        struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, StringBuilder strSessionKey);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint dwSessionHandle, uint nFiles, string[] rgsFilenames,
            uint nApplications, RM_UNIQUE_PROCESS[] rgApplications, uint nServices, string[] rgsServiceNames);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo,
            [In, Out] RM_PROCESS_INFO[] rgAffectedApps, ref uint lpdwRebootReasons);

        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint dwSessionHandle);
        #endregion

        /// <summary>
        /// Clears the file's attributes and deletes it, retrying after a short sleep while it is
        /// locked or denied. Returns once the file is gone (or if it never existed).
        /// </summary>
        /// <param name="path">The file to delete</param>
        /// <param name="attempts">How many times to try before the last error is rethrown</param>
        public static void WipeFile(string path, int attempts)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.SetAttributes(path, FileAttributes.Normal);
                        File.Delete(path);
                    }
                    return;
                }
                catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Asks the Windows Restart Manager which processes hold the file.
        /// </summary>
        /// <param name="path">The file that could not be deleted</param>
        /// <returns>The processes holding it; empty when none is found or the Restart Manager fails or is missing</returns>
        public static List<Process> GetProcessesLockingFile(string path)
        {
            List<Process> processes = new List<Process>();

            try
            {
                uint handle;
                StringBuilder sessionKey = new StringBuilder(CCH_RM_SESSION_KEY + 1);
                if (RmStartSession(out handle, 0, sessionKey) != ERROR_SUCCESS)
                {
                    return processes;
                }

                try
                {
                    string[] resources = { path };
                    if (RmRegisterResources(handle, (uint)resources.Length, resources, 0, null, 0, null) != ERROR_SUCCESS)
                    {
                        return processes;
                    }

                    // The first call only asks how many entries there are
                    uint needed;
                    uint count = 0;
                    uint rebootReasons = 0;
                    int result = RmGetList(handle, out needed, ref count, null, ref rebootReasons);
                    if (result != ERROR_MORE_DATA)
                    {
                        return processes;
                    }

                    RM_PROCESS_INFO[] infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    if (RmGetList(handle, out needed, ref count, infos, ref rebootReasons) != ERROR_SUCCESS)
                    {
                        return processes;
                    }

                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            processes.Add(Process.GetProcessById(infos[i].Process.dwProcessId));
                        }
                        catch (ArgumentException)
                        {
                            // The process has exited since the list was taken
                        }
                    }
                }
                finally
                {
                    RmEndSession(handle);
                }
            }
            catch (Exception)
            {
                return new List<Process>();
            }

            return processes;
        }
    }
}
