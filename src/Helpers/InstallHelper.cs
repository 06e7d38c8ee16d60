/*
 * Unpacks a downloaded archive into a folder while feeding progress into a DownloadItemControl and
 * an optional callback. ExtractObject picks the tar.gz or zip path from the file extension. The
 * zip path extracts each entry separately and counts failures instead of stopping; it may wipe a
 * file named in an error and retry. The tar.gz path reads the archive twice, once to total the
 * entry sizes and once to extract, so the callback gets both a running total and the overall size.
 */
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using Ionic.Zip;
using MeltaVex.Properties;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace MeltaVex.Helpers
{
    class InstallHelper
    {
        public static int ExtractObject(DownloadItemControl item, string sourceFile, string outputDirectory, Action<int, int?> callback = null)
        {
            // The extension test ignores case, so "Pack.TAR.GZ" takes the tar path; any other
            // extension extracts nothing and returns 0, the same value as a clean extraction.
            if (sourceFile.ToLower().EndsWith(".tar.gz"))
            {
                return ExtractTGZ(item, sourceFile, outputDirectory, callback);
            }
            else if (sourceFile.ToLower().EndsWith(".zip"))
            {
                return ExtractZip(item, sourceFile, outputDirectory, callback);
            }

            return 0;
        }

        /// <summary>
        /// Extract a zip archive
        /// </summary>
        /// <param name="sourceFile">The zip archive to be extracted</param>
        /// <param name="outputDirectory">Where the zip archive will be extracted to</param>
        /// <param name="callback">Where the status of the extraction will be passed for each item in the zip</param>
        public static int ExtractZip(DownloadItemControl item, string sourceFile, string outputDirectory, Action<int, int?> callback)
        {
            int errors = 0;

            using (ZipFile zip = ZipFile.Read(sourceFile))
            {
                // The handler runs after each entry is written and adds that entry's compressed
                // size, so progress is counted in compressed bytes and the callback gets no total.
                zip.ExtractProgress += (s, e) =>
                {
                    if (e.EventType == ZipProgressEventType.Extracting_AfterExtractEntry)
                    {
                        //Track the progress
                        item.Progress += e.CurrentEntry.CompressedSize;

                        //Call the callback
                        callback?.Invoke((int)item.Progress, null);
                    }
                };

                // An entry that still fails after HandleEntry's retries adds one to errors and the
                // loop moves on, so the result counts entries that were not extracted.
                foreach (var entry in zip)
                {
                    try
                    {
                        HandleEntry(entry, 0);
                    }
                    catch (Exception)
                    {
                        errors++;
                        continue;
                    }
                }
            }

            return errors;

            // On failure, the first text between single quotes in the exception message is taken
            // as a file path. Only when that path resolves inside outputDirectory is it wiped and
            // the entry retried; otherwise the exception is rethrown.
            void HandleEntry(ZipEntry entry, int attempts)
            {
                try
                {
                    entry.Extract(outputDirectory, ExtractExistingFileAction.OverwriteSilently);
                }
                catch (Exception ex)
                {
                    // attempts is passed by value, so each recursive frame has its own count.
                    // Starting from 0, the failure that raises it to 11 ends the retries, which
                    // allows at most 11 Extract calls per entry.
                    attempts++;
                    if (attempts > 10)
                    {
                        throw ex;
                    }

                    Regex regex = new Regex("(?<=\\').+?(?=\\')");
                    Match match = regex.Match(ex.Message);

                    if (match.Success && IsInsideDirectory(match.Value, outputDirectory))
                    {
                        var filePath = match.Value;

                        //Wipe the file
                        FileHandler.WipeFile(filePath, 10);

                        HandleEntry(entry, attempts);
                    }
                    else
                    {
                        throw ex;
                    }
                }
                finally
                {
                    // Only the frame that passed the limit meets this test, and its throw replaces
                    // the exception from the catch block.
                    if (attempts > 10)
                    {
                        throw new Exception("Can't handle this");
                    }
                }
            }
        }

        /// <summary>
        /// Both paths go through Path.GetFullPath, so parts such as ".." are resolved before
        /// comparing. The base gains a trailing separator so that, with directory "C:\out", the
        /// path "C:\out2\a.txt" is not counted as inside. Case is ignored, and any error while
        /// resolving gives false.
        /// </summary>
        private static bool IsInsideDirectory(string filePath, string directory)
        {
            try
            {
                var basePath = Path.GetFullPath(String.IsNullOrEmpty(directory) ? "." : directory);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                var fullPath = Path.GetFullPath(filePath);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }



        /// <summary>
        /// Extract a GZip Tar archive.
        /// </summary>
        /// <param name="gzArchiveName">The archive to be extracted.</param>
        /// <param name="destFolder">The place where the archive should be extracted to.</param>
        /// <param name="callback">The function to call for each item in the archive.</param>
        private static int ExtractTGZ(DownloadItemControl item, String gzArchiveName, String destFolder, Action<int, int?> callback)
        {
            item.InstallStatus = Resources.PreparingText;

            var errors = 0;

            //Get the total size
            double totalSize = 0;
            // A gzip stream is read forward only, so this first pass lists the entries just to add
            // up their sizes, and the archive is opened again for extraction.
            using (Stream inStream = File.OpenRead(gzArchiveName))
            using (Stream gzipStream = new GZipInputStream(inStream))
            using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream))
            {
                ProgressMessageHandler progressMessageHandler = (TarArchive archive, TarEntry entry, string message) =>
                {
                    totalSize += entry.Size;
                };

                tarArchive.ProgressMessageEvent += progressMessageHandler;

                tarArchive.ListContents();

                tarArchive.Close();
            }


            StringBuilder extractedFiles = new StringBuilder();

            //Reset the status
            item.InstallStatus = Resources.ExtractingComponentsMessage;

            //Extract all the items
            using (Stream inStream = File.OpenRead(gzArchiveName))
            using (Stream gzipStream = new GZipInputStream(inStream))
            using (TarArchive tarArchive = TarArchive.CreateInputTarArchive(gzipStream))
            {
                item.InstallSize = (int)totalSize;

                // Fires once per entry as ExtractContents writes it, adding the entry's
                // uncompressed size so the progress matches the total from the first pass.
                ProgressMessageHandler progressMessageHandler = (TarArchive archive, TarEntry entry, string message) =>
                {
                    extractedFiles.AppendLine(entry.Name);
                    item.Progress += entry.Size;
                    callback?.Invoke((int)item.Progress, (int)totalSize);
                };

                tarArchive.ProgressMessageEvent += progressMessageHandler;

                tarArchive.ExtractContents(destFolder);

                tarArchive.Close();
            }

            // Nothing here changes errors; an exception from either pass goes to the caller
            // instead.
            return errors;
        }
    }
}
