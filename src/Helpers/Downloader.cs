using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace MeltaVex.Helpers
{
    public static class Downloader
    {
        const int ChunkSize = 81920;

        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Downloads item.Url into fileName, adding each chunk's length to item.Progress. Blocks
        /// until the file is complete, despite its name: the caller reads the item's state right
        /// after it returns. A file:// Url (offline mode and the silent install build those) is
        /// copied from the local path.
        /// </summary>
        /// <param name="item">The item being downloaded; its pause flag and cancellation source are honoured</param>
        /// <param name="fileName">Where the file is written</param>
        /// <exception cref="AggregateException">The request failed; the caller retries</exception>
        /// <exception cref="FileNotFoundException">The server answered 404, or the local file is missing</exception>
        /// <exception cref="OperationCanceledException">The item was cancelled</exception>
        public static void DownloadFileAsync(DownloadItemControl item, string fileName)
        {
            CancellationToken token = item.CancellationTokenSource.Token;
            Uri uri = new Uri(item.Url);

            string folder = Path.GetDirectoryName(fileName);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (uri.IsFile)
            {
                string sourcePath = uri.LocalPath;
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException("The file to download does not exist.", sourcePath);
                }

                // An archive that already sits at the target path has nothing to copy, and opening
                // it for writing would empty it.
                if (string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(fileName), StringComparison.OrdinalIgnoreCase))
                {
                    item.Progress += new FileInfo(sourcePath).Length;
                    return;
                }

                using (Stream source = File.OpenRead(sourcePath))
                {
                    CopyInChunks(item, source, fileName);
                }
                return;
            }

            // .Result lets a failed request arrive as an AggregateException, which the caller retries
            using (HttpResponseMessage response = client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).Result)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new FileNotFoundException("The server has no such file.", item.Url);
                }
                response.EnsureSuccessStatusCode();

                using (Stream source = response.Content.ReadAsStreamAsync().Result)
                {
                    CopyInChunks(item, source, fileName);
                }
            }
        }

        /// <summary>
        /// Copies source into fileName chunk by chunk, adding to item.Progress, waiting while the
        /// item is paused and stopping when it is cancelled.
        /// </summary>
        static void CopyInChunks(DownloadItemControl item, Stream source, string fileName)
        {
            CancellationToken token = item.CancellationTokenSource.Token;
            byte[] buffer = new byte[ChunkSize];

            using (FileStream target = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    while (item.IsPaused)
                    {
                        token.ThrowIfCancellationRequested();
                        Thread.Sleep(100);
                    }

                    // Read through the task so that a connection lost midway also arrives as an
                    // AggregateException and is retried
                    int read = source.ReadAsync(buffer, 0, buffer.Length).Result;
                    if (read == 0)
                    {
                        break;
                    }

                    target.Write(buffer, 0, read);
                    item.Progress += read;
                }
            }
        }
    }
}
