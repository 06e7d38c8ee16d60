using System;
using System.IO;
using System.Runtime.InteropServices;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Gives the windowed executable a console for the silent modes.
    /// </summary>
    public static class ConsoleManager
    {
        const int ATTACH_PARENT_PROCESS = -1;

        [DllImport("kernel32.dll")]
        static extern bool AttachConsole(int processId);

        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// Attaches to the console of the process that started this one, or opens a new console,
        /// and rebinds Console's streams to it.
        /// </summary>
        public static void Show()
        {
            if (!AttachConsole(ATTACH_PARENT_PROCESS))
            {
                AllocConsole();
            }
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError()) { AutoFlush = true });
            Console.SetIn(new StreamReader(Console.OpenStandardInput()));
        }

        public static void Detach()
        {
            Console.Out.Flush();
            FreeConsole();
        }
    }
}
