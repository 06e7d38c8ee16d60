using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using MeltaVex.Models;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// Reads the packages of the offline and silent modes from local archives, using the
    /// catalogue embedded as Packages.json.
    /// </summary>
    public static class OfflineHelper
    {
        static readonly List<DownloadModel> Catalogue = ReadCatalogue();

        static List<DownloadModel> ReadCatalogue()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MeltaVex.Packages.json"))
            using (StreamReader reader = new StreamReader(stream))
            {
                return JsonConvert.DeserializeObject<List<DownloadModel>>(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// The catalogue entry whose Abbreviation is the archive's file name, or null when the
        /// catalogue names no such archive or the archive can't be read.
        /// </summary>
        public static IOfflineModel GetInstallZip(string path)
        {
            string name = Path.GetFileName(path);
            DownloadModel model = Catalogue.FirstOrDefault(m => m.Abbreviation.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (model == null || !File.Exists(path))
            {
                return null;
            }

            if (name.ToLower().EndsWith(".zip"))
            {
                return Ionic.Zip.ZipFile.IsZipFile(path) ? model : null;
            }

            // The same gzip header check DownloadItemControl makes before extracting.
            byte[] header = new byte[2];
            using (FileStream stream = File.OpenRead(path))
            {
                if (stream.Read(header, 0, 2) == 2 && BitConverter.ToUInt16(header, 0) == 0x8b1f)
                {
                    return model;
                }
            }
            return null;
        }

        /// <summary>
        /// True when the current-version key has a subkey of this name; location is its RootDir.
        /// </summary>
        public static bool ExistsInRegistry(string name, out string location)
        {
            location = null;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(StringHelper.LEADTOOLSRegistryKeyCurrentVersion + @"\" + name))
            {
                if (key == null)
                {
                    return false;
                }
                location = key.GetValue("RootDir") as string;
                return true;
            }
        }

        /// <summary>
        /// True only when the zip holds a non-empty licence and key equal to the ones stored after
        /// the service accepted them.
        /// </summary>
        public static bool CheckLicense(string licenseZip)
        {
            try
            {
                string storedLicense;
                string storedKey;
                MainInstallHelper.ReadStoredLicense(out storedLicense, out storedKey);

                string licenseText = "";
                string keyText = "";
                // Entries are read as EvalForm reads them: by the end of the name, ignoring case.
                using (ZipFile zipFile = new ZipFile(licenseZip))
                {
                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        string entryName = zipEntry.Name.ToLower();
                        if (entryName.EndsWith(".lic.key") || entryName.EndsWith(".lic"))
                        {
                            using (StreamReader sr = new StreamReader(zipFile.GetInputStream(zipEntry)))
                            {
                                if (entryName.EndsWith(".lic.key"))
                                {
                                    keyText = sr.ReadToEnd();
                                }
                                else
                                {
                                    licenseText = sr.ReadToEnd();
                                }
                            }
                        }
                    }
                }

                return !string.IsNullOrEmpty(licenseText) && !string.IsNullOrEmpty(keyText)
                    && licenseText == storedLicense && keyText == storedKey;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
