using Ionic.Zip;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// The main package's install and uninstall steps: prerequisite checks, the package's own
    /// batch scripts, licence files and registry values.
    /// </summary>
    public static class MainInstallHelper
    {
        const string BatchEntryPrefix = "Bin/Common/Batch/";
        const string RuntimeUrl = "https://aka.ms/vs/17/release/vc_redist.{0}.exe";

        #region Prerequisites
        /// <summary>
        /// True when the .NET Framework 4 (full) is installed.
        /// </summary>
        public static bool IsDotnet4Installed()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                return key != null && key.GetValue("Release") != null;
            }
        }

        /// <summary>
        /// True when both the x64 and the x86 Visual C++ 14 runtimes are installed.
        /// </summary>
        public static bool IsVC2019Installed()
        {
            return IsVCRuntimeInstalled("x64") && IsVCRuntimeInstalled("x86");
        }

        /// <summary>
        /// Looks for the runtime's Installed flag in the native and the 32-bit registry views.
        /// </summary>
        static bool IsVCRuntimeInstalled(string platform)
        {
            string[] keyNames =
            {
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform,
                @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\" + platform
            };

            foreach (string keyName in keyNames)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (key?.GetValue("Installed") is int installed && installed == 1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Downloads the x64 and x86 Visual C++ redistributables into the save location and runs
        /// each quietly, waiting for it to finish.
        /// </summary>
        public static void InstallRuntimes()
        {
            Directory.CreateDirectory(StringHelper.SaveLocation);

            foreach (string platform in new[] { "x64", "x86" })
            {
                string url = string.Format(RuntimeUrl, platform);
                string fileName = Path.Combine(StringHelper.SaveLocation, Path.GetFileName(url));

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, fileName);
                }

                RunHidden(fileName, "/install /quiet /norestart", StringHelper.SaveLocation);
            }
        }

        /// <summary>
        /// True on a server edition of Windows that lacks the Windows Media runtime (wmvcore.dll).
        /// </summary>
        public static bool IsServerMissingWMV()
        {
            bool isServer;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (key == null)
                {
                    return false;
                }

                string installationType = key.GetValue("InstallationType") as string;
                string productName = key.GetValue("ProductName") as string;
                isServer = installationType == "Server" || (productName != null && productName.Contains("Server"));
            }

            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return isServer && !File.Exists(Path.Combine(windows, "System32", "wmvcore.dll"));
        }
        #endregion

        #region Batch scripts
        public static void RegisterThunk(string dir)
        {
            RunBatch(dir, nameof(RegisterThunk));
        }

        public static void UnregisterThunk(string dir)
        {
            RunBatch(dir, nameof(UnregisterThunk));
        }

        public static void Register3D(string dir)
        {
            RunBatch(dir, nameof(Register3D));
        }

        public static void Unregister3D(string dir)
        {
            RunBatch(dir, nameof(Unregister3D));
        }

        public static void UnregisterPacs(string dir)
        {
            RunBatch(dir, nameof(UnregisterPacs));
        }

        public static void RegisterMM(string dir)
        {
            RunBatch(dir, nameof(RegisterMM));
        }

        public static void UnregisterMM(string dir)
        {
            RunBatch(dir, nameof(UnregisterMM));
        }

        public static void RegisterCannon(string dir)
        {
            RunBatch(dir, nameof(RegisterCannon));
        }

        public static void InstallPrinter(string dir)
        {
            RunBatch(dir, nameof(InstallPrinter));
        }

        public static void UninstallPrinter(string dir)
        {
            RunBatch(dir, nameof(UninstallPrinter));
        }

        public static void Cleanup(string dir)
        {
            RunBatch(dir, nameof(Cleanup));
        }

        /// <summary>
        /// Runs InstallPrinters.bat once for each printer name, the name as its argument.
        /// </summary>
        public static void InstallPrinters(string dir, string[] names)
        {
            foreach (string name in names)
            {
                RunBatch(dir, nameof(InstallPrinters), "\"" + name + "\"");
            }
        }

        /// <summary>
        /// Restores the package's Batch folder from the main archive in the save location when it
        /// is missing (an earlier uninstall deletes it after Cleanup).
        /// </summary>
        /// <param name="dir">The main package's install folder</param>
        public static void EnsureBatch(string dir)
        {
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(StringHelper.SaveLocation))
            {
                return;
            }
            if (Directory.Exists(GetBatchFolder(dir)))
            {
                return;
            }

            foreach (string name in StringHelper.MainEvaluationAbbreviation)
            {
                string archive = Path.Combine(StringHelper.SaveLocation, name);
                if (!File.Exists(archive) || !ZipFile.IsZipFile(archive))
                {
                    continue;
                }

                using (ZipFile zip = ZipFile.Read(archive))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        string entryPath = entry.FileName.Replace('\\', '/');
                        if (entryPath.StartsWith(BatchEntryPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            entry.Extract(dir, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
            }
        }

        static string GetBatchFolder(string dir)
        {
            return Path.Combine(dir, "Bin", "Common", "Batch");
        }

        /// <summary>
        /// Runs the package's own script Bin\Common\Batch\&lt;name&gt;.bat hidden and waits for it;
        /// does nothing when the script is absent.
        /// </summary>
        static void RunBatch(string dir, string name, string arguments = null)
        {
            if (string.IsNullOrEmpty(dir))
            {
                return;
            }

            string batchFolder = GetBatchFolder(dir);
            string script = Path.Combine(batchFolder, name + ".bat");
            if (!File.Exists(script))
            {
                return;
            }

            // cmd strips the outer pair of quotes, leaving the quoted script and its arguments
            string commandLine = "\"\"" + script + "\"" + (arguments == null ? "" : " " + arguments) + "\"";
            RunHidden("cmd.exe", "/c " + commandLine, batchFolder);
        }

        static void RunHidden(string fileName, string arguments, string workingDirectory)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = true
            };

            using (Process process = Process.Start(startInfo))
            {
                // No one can type into the hidden window: an empty input lets a script's pause
                // or prompt go on instead of waiting forever
                process.StandardInput.Close();
                process.WaitForExit();
            }
        }
        #endregion

        #region Licences and registry
        /// <summary>
        /// Reads the licence and key that StoreToRegistry saved under the installer key; null when
        /// none is stored.
        /// </summary>
        public static void ReadStoredLicense(out string license, out string developerKey)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StringHelper.InstallerRegistryKey))
            {
                license = key?.GetValue("LicenseFileContents") as string;
                developerKey = key?.GetValue("DeveloperKey") as string;
            }
        }

        /// <summary>
        /// Writes the stored licence and key as Support\Common\License\MeltaVex.lic and
        /// MeltaVex.lic.key under dir; does nothing when none is stored.
        /// </summary>
        /// <param name="dir">The package's install folder</param>
        public static void MoveLicenses(string dir)
        {
            string license;
            string developerKey;
            ReadStoredLicense(out license, out developerKey);
            if (string.IsNullOrEmpty(license) || string.IsNullOrEmpty(developerKey))
            {
                return;
            }

            string licenseFolder = Path.Combine(dir, "Support", "Common", "License");
            Directory.CreateDirectory(licenseFolder);
            File.WriteAllText(Path.Combine(licenseFolder, "MeltaVex.lic"), license);
            File.WriteAllText(Path.Combine(licenseFolder, "MeltaVex.lic.key"), developerKey);
        }

        /// <summary>
        /// Writes RootDir and ImagesPath (dir\Resources\Images) under the other current-version key.
        /// </summary>
        /// <param name="dir">The main package's install folder</param>
        public static void AddRegistryOtherKeys(string dir)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StringHelper.LEADTOOLSOtherRegistryKeyCurrentVersion))
            {
                key.SetValue("RootDir", dir);
                key.SetValue("ImagesPath", Path.Combine(dir, "Resources", "Images"));
            }
        }

        /// <summary>
        /// Removes ImagesPath from the other current-version key, if it is there.
        /// </summary>
        public static void RemoveImagesRegistryPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSOtherRegistryKeyCurrentVersion, true))
            {
                key?.DeleteValue("ImagesPath", false);
            }
        }
        #endregion
    }
}
