/*
 * Runs OfflineHelper against archives made in a temporary folder and against local-machine
 * registry keys. Each test gets a new instance and so a new folder. Dispose deletes that folder,
 * and it also deletes the vendor key tree when that key was absent at the start.
 */
using System;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.GZip;
using MeltaVex.Helpers;
using Microsoft.Win32;
using Xunit;

namespace MeltaVex.Tests
{
    /// <summary>
    /// Shares the Registry collection with InstallHelpersTests, so xUnit does not run the two
    /// classes' tests in parallel.
    /// </summary>
    [Collection("Registry")]
    public class OfflineHelperTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "MeltaVexTests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read in the field initialiser before the test runs, so it reflects the machine and not
        /// the keys the test writes.
        /// </summary>
        readonly bool vendorKeyExisted = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKey) != null;

        public OfflineHelperTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
            if (!vendorKeyExisted)
            {
                Registry.LocalMachine.DeleteSubKeyTree(StringHelper.LEADTOOLSRegistryKey, false);
            }
        }

        string MakeZip(string name, params string[] entries)
        {
            string path = Path.Combine(folder, name);
            using (var zip = new Ionic.Zip.ZipFile())
            {
                foreach (string entry in entries)
                {
                    // Each entry holds text built from its own name, so no entry is empty.
                    zip.AddEntry(entry, "contents of " + entry);
                }
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void ReadableArchivesTheCatalogueNamesGiveTheirEntry()
        {
            var main = OfflineHelper.GetInstallZip(MakeZip("MeltaVex-Main.zip", "Bin/readme.txt"));
            Assert.Equal("LEADTOOLS" + StringHelper.CurrentVersion, main.RegistryDisplayName);
            Assert.Equal((int)Section.Main, main.Section);

            string tarGz = Path.Combine(folder, "MeltaVex-Linux.tar.gz");
            using (var gzip = new GZipOutputStream(File.Create(tarGz)))
            {
                // The gzip stream holds only 512 zero bytes, so the display name is expected from
                // the file name.
                gzip.Write(new byte[512], 0, 512);
            }
            Assert.Equal("Linux", OfflineHelper.GetInstallZip(tarGz).RegistryDisplayName);
        }

        [Fact]
        public void UnnamedOrTruncatedArchiveGivesNull()
        {
            Assert.Null(OfflineHelper.GetInstallZip(MakeZip("Unknown.zip", "a.txt")));

            string whole = MakeZip("whole.zip", "Bin/a.txt", "Bin/b.txt");
            // The first half of a valid zip is saved under the main archive's name, so a known
            // name alone must not give a result.
            string truncated = Path.Combine(folder, "MeltaVex-Main.zip");
            byte[] bytes = File.ReadAllBytes(whole);
            File.WriteAllBytes(truncated, bytes.Take(bytes.Length / 2).ToArray());
            Assert.Null(OfflineHelper.GetInstallZip(truncated));
        }

        [Fact]
        public void ExistsInRegistryFindsTheInstallsRootDir()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion + @"\MeltaVexTestInstall"))
            {
                key.SetValue("RootDir", folder);
            }

            // RootDir of the test subkey comes back as location, and a name with no subkey gives
            // false.
            Assert.True(OfflineHelper.ExistsInRegistry("MeltaVexTestInstall", out string location));
            Assert.Equal(folder, location);
            Assert.False(OfflineHelper.ExistsInRegistry("MeltaVexNoSuchInstall", out _));
        }

        [Fact]
        public void CheckLicenseRefusesAZipWithoutKeyAndOneNoStoredLicenceMatches()
        {
            Assert.False(OfflineHelper.CheckLicense(MakeZip("nokey.zip", "eval.lic")));
            // Even a zip holding both eval.lic and eval.lic.key must be refused here.
            Assert.False(OfflineHelper.CheckLicense(MakeZip("complete.zip", "eval.lic", "eval.lic.key")));
        }
    }
}
