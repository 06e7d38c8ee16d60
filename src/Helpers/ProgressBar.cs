using System;

namespace MeltaVex.Helpers
{
    /// <summary>
    /// A one-line text progress bar for the console modes; it draws only when verbose.
    /// </summary>
    public class ProgressBar : IDisposable
    {
        const int Width = 40;
        readonly bool verbose;
        int lastPercent = -1;

        public ProgressBar(MainWindow main)
        {
            verbose = main.CommandLineArgs.Verbose;
        }

        /// <summary>
        /// Redraws the bar for a fraction from 0 to 1.
        /// </summary>
        public void Report(double fraction)
        {
            int percent = (int)(Math.Max(0, Math.Min(1, fraction)) * 100);
            if (!verbose || percent == lastPercent)
            {
                return;
            }
            lastPercent = percent;
            int filled = percent * Width / 100;
            Console.Write("\r[" + new string('#', filled) + new string('-', Width - filled) + "] " + percent + "%");
        }

        public void Dispose()
        {
            if (verbose && lastPercent >= 0)
            {
                Console.WriteLine();
            }
        }
    }
}
