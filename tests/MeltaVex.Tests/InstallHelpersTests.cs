/*
 * Runs FileHandler.WipeFile and MainInstallHelper against the local-machine registry and temporary
 * folders. Before writing a key, a test calls PrepareKey, and NewTempFolder records each folder it
 * makes. xUnit builds a new instance per test and then calls Dispose, which uses these records to
 * undo the test's changes.
 */
using Ionic.Zip;
using MeltaVex.Helpers;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace MeltaVex.Tests
{
    /// <summary>
    /// Tests of FileHandler and MainInstallHelper. They share registry keys and
    /// StringHelper.SaveLocation, so they stay in one class (run one at a time); Dispose removes
    /// the keys and folders each test made and restores the values it changed.
    /// </summary>
    [Collection("Registry")]
    public class InstallHelpersTests : IDisposable
    {
        /// <summary>
        /// Paths of keys that PrepareKey found missing. Dispose deletes each one with its whole
        /// subtree, so the values written under them need no restoring.
        /// </summary>
        readonly List<string> createdKeys = new List<string>();
        /// <summary>
        /// Key path, value name and the value before the test, which is null when the name was
        /// absent.
        /// </summary>
        readonly List<Tuple<string, string, object>> savedValues = new List<Tuple<string, string, object>>();
        readonly List<string> tempFolders = new List<string>();
        readonly string savedSaveLocation = StringHelper.SaveLocation;

        [Fact]
        public void WipeFileRemovesReadOnlyFile()
        {
            string file = Path.Combine(NewTempFolder(), "locked.txt");
            File.WriteAllText(file, "content");
            // Because the file is read-only, the test passes only if WipeFile removes it in spite
            // of that attribute.
            File.SetAttributes(file, FileAttributes.ReadOnly);

            FileHandler.WipeFile(file, 3);

            Assert.False(File.Exists(file));
        }

        [Fact]
        public void MoveLicensesWritesStoredLicenceAndKey()
        {
            string keyPath = StringHelper.InstallerRegistryKey;
            // Called before the SetValue calls, so the values kept for Dispose are the ones from
            // before the test.
            PrepareKey(keyPath, "LicenseFileContents", "DeveloperKey");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("LicenseFileContents", "licence text");
                key.SetValue("DeveloperKey", "key text");
            }
            string dir = NewTempFolder();

            MainInstallHelper.MoveLicenses(dir);

            // Both files are expected under dir\Support\Common\License, holding the registry
            // strings unchanged.
            string licenseFolder = Path.Combine(dir, "Support", "Common", "License");
            Assert.Equal("licence text", File.ReadAllText(Path.Combine(licenseFolder, "MeltaVex.lic")));
            Assert.Equal("key text", File.ReadAllText(Path.Combine(licenseFolder, "MeltaVex.lic.key")));
        }

        [Fact]
        public void RemoveImagesRegistryPathKeepsRootDir()
        {
            string keyPath = StringHelper.LEADTOOLSOtherRegistryKeyCurrentVersion;
            PrepareKey(keyPath, "RootDir", "ImagesPath");
            // The folder is never created, because only its path goes into the registry.
            string dir = Path.Combine(Path.GetTempPath(), "MeltaVexInstall");

            MainInstallHelper.AddRegistryOtherKeys(dir);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                Assert.Equal(dir, key.GetValue("RootDir"));
                Assert.Equal(Path.Combine(dir, "Resources", "Images"), key.GetValue("ImagesPath"));
            }

            // After removal, RootDir must still hold dir while ImagesPath is gone, so only the
            // images value may be deleted.
            MainInstallHelper.RemoveImagesRegistryPath();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                Assert.Equal(dir, key.GetValue("RootDir"));
                Assert.Null(key.GetValue("ImagesPath"));
            }
        }

        [Fact]
        public void EnsureBatchRestoresBatchFolderFromMainArchive()
        {
            // Dispose puts SaveLocation back afterwards. The archive is saved there under the
            // first main evaluation name.
            StringHelper.SaveLocation = NewTempFolder();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("Bin/Common/Batch/Cleanup.bat", "@echo off");
                zip.AddEntry("Bin/Other.txt", "unrelated");
                zip.Save(Path.Combine(StringHelper.SaveLocation, StringHelper.MainEvaluationAbbreviation[0]));
            }
            string dir = NewTempFolder();

            MainInstallHelper.EnsureBatch(dir);

            Assert.True(File.Exists(Path.Combine(dir, "Bin", "Common", "Batch", "Cleanup.bat")));
            // Bin/Other.txt lies outside Bin/Common/Batch, so its absence shows that only the
            // batch folder is extracted.
            Assert.False(File.Exists(Path.Combine(dir, "Bin", "Other.txt")));
        }

        string NewTempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "MeltaVexTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            tempFolders.Add(folder);
            return folder;
        }

        /// <summary>
        /// Remembers the outermost missing key on keyPath (for Dispose to delete) and the current
        /// values of names (for Dispose to restore when the key was already there).
        /// </summary>
        void PrepareKey(string keyPath, params string[] names)
        {
            // Walks the key's prefixes from the top. For A\B\C with A present and A\B missing, it
            // records A\B and returns, because deleting that tree removes all the test adds.
            // Values are saved only when every prefix exists, the full path included.
            string[] parts = keyPath.Split('\\');
            for (int i = 1; i <= parts.Length; i++)
            {
                string path = string.Join("\\", parts, 0, i);
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key == null)
                    {
                        createdKeys.Add(path);
                        return;
                    }
                }
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                foreach (string name in names)
                {
                    savedValues.Add(Tuple.Create(keyPath, name, key.GetValue(name)));
                }
            }
        }

        public void Dispose()
        {
            foreach (string path in createdKeys)
            {
                Registry.LocalMachine.DeleteSubKeyTree(path, false);
            }
            foreach (Tuple<string, string, object> saved in savedValues)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(saved.Item1, true))
                {
                    // A name that had no value before is deleted again; otherwise the old value is
                    // written back. The ?. covers a key that no longer opens.
                    if (saved.Item3 == null)
                    {
                        key?.DeleteValue(saved.Item2, false);
                    }
                    else
                    {
                        key?.SetValue(saved.Item2, saved.Item3);
                    }
                }
            }
            foreach (string folder in tempFolders)
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            StringHelper.SaveLocation = savedSaveLocation;
        }
    }
}
