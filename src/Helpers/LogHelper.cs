/*
 * Writes the message and stack trace of an exception, and of each inner exception, to a new text
 * file in an Errors folder beside the running executable. When a MainWindow is given, it then
 * sends a short error message through that window's ServiceHelper. Any failure along the way is
 * swallowed, so calling this never throws.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace MeltaVex.Helpers
{
    class LogHelper
    {
        /// <summary>
        /// Log the error to a file. 
        /// </summary>
        /// <param name="ex">The error exception</param>
        public static void LogError(Exception ex, MainWindow main)
        {
            try
            {
                //Get the directory
                var currentDirectory = Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "Errors");

                //Create it if it doesn't exist
                if (!Directory.Exists(currentDirectory))
                {
                    Directory.CreateDirectory(currentDirectory);
                }

                //Build out the content
                var sb = new StringBuilder();

                sb.AppendLine(String.Format("Error Occurred: {0}", DateTime.UtcNow));
                sb.AppendLine("******************************");
                sb.AppendLine("Exception: " + ex.Message);
                sb.AppendLine("Stack Trace: " + ex.StackTrace);

                //Dump the inner exceptions as well
                while (ex.InnerException != null)
                {
                    sb.AppendLine("******************************");

                    ex = ex.InnerException;
                    sb.AppendLine("Inner Exception: " + ex.Message);
                    sb.AppendLine("Stack Trace: " + ex.StackTrace);
                }

                //Get the output
                var outputPath = Path.Combine(currentDirectory, String.Format("{0:yyyy-MM-dd_HH-mm-ss-ff}.txt", DateTime.UtcNow));
                File.WriteAllText(outputPath, sb.ToString());

                //Report the exception
                if (main != null)
                {
                    // After the loop, ex refers to the innermost exception, so its message is the
                    // one sent, cut to 128 characters; a 300-character message sends only its
                    // first 128.
                    var exceptionText = ex.Message.Length > 128 ? ex.Message.Substring(0, 128) : ex.Message;
                    main.ServiceHelper.SendUpdate(exceptionText, EventType.Error);
                }
            }
            catch { }
        }
    }
}
