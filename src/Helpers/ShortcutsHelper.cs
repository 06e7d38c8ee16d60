using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Creates and removes Windows shortcuts through the WScript.Shell COM object.
    /// </summary>
    public static class ShortcutsHelper
    {
        /// <summary>
        /// Fills dir\Shortcuts with a shortcut to each program under dir\Bin (all subfolders).
        /// </summary>
        /// <param name="dir">The main package's install folder</param>
        /// <returns>The task doing the work</returns>
        public static Task CreateShortcuts(string dir)
        {
            return Task.Factory.StartNew(() =>
            {
                string binFolder = Path.Combine(dir, "Bin");
                if (!Directory.Exists(binFolder))
                {
                    return;
                }

                string shortcutsFolder = Path.Combine(dir, "Shortcuts");
                Directory.CreateDirectory(shortcutsFolder);

                object shell = CreateShell();
                try
                {
                    foreach (string program in Directory.GetFiles(binFolder, "*.exe", SearchOption.AllDirectories))
                    {
                        string link = Path.Combine(shortcutsFolder, Path.GetFileNameWithoutExtension(program) + ".lnk");
                        try
                        {
                            CreateShortcut(shell, link, program, Path.GetDirectoryName(program));
                        }
                        catch (Exception ex) when (ex is COMException || ex is IOException || ex is UnauthorizedAccessException)
                        {
                            // One shortcut that cannot be written does not stop the others
                        }
                    }
                }
                finally
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            });
        }

        /// <summary>
        /// Adds a shortcut to the running installer into dir\Shortcuts.
        /// </summary>
        /// <param name="dir">The main package's install folder</param>
        public static void AddInstallerShortcut(string dir)
        {
            string installer = Assembly.GetEntryAssembly().Location;
            string shortcutsFolder = Path.Combine(dir, "Shortcuts");
            Directory.CreateDirectory(shortcutsFolder);

            CreateShortcut(Path.Combine(shortcutsFolder, StringHelper.ProductName + ".lnk"), installer, Path.GetDirectoryName(installer));
        }

        /// <summary>
        /// Puts name.lnk into the common Start menu, pointing at dir\Shortcuts.
        /// </summary>
        /// <param name="dir">The main package's install folder</param>
        /// <param name="name">The shortcut's name, without extension</param>
        public static void AddMainShortcut(string dir, string name)
        {
            string shortcutsFolder = Path.Combine(dir, "Shortcuts");
            CreateShortcut(GetMainShortcutPath(name), shortcutsFolder, shortcutsFolder);
        }

        /// <summary>
        /// Removes name.lnk from the common Start menu when it is there.
        /// </summary>
        /// <param name="name">The shortcut's name, without extension</param>
        public static void DeleteMainShortcut(string name)
        {
            string link = GetMainShortcutPath(name);
            if (File.Exists(link))
            {
                File.Delete(link);
            }
        }

        static string GetMainShortcutPath(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), name + ".lnk");
        }

        static object CreateShell()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
        }

        static void CreateShortcut(string link, string target, string workingDirectory)
        {
            object shell = CreateShell();
            try
            {
                CreateShortcut(shell, link, target, workingDirectory);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }

        static void CreateShortcut(object shell, string link, string target, string workingDirectory)
        {
            dynamic shortcut = ((dynamic)shell).CreateShortcut(link);
            try
            {
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = workingDirectory;
                shortcut.Save();
            }
            finally
            {
                Marshal.FinalReleaseComObject((object)shortcut);
            }
        }
    }
}
