using System;

namespace MeltaVex
{
    /// <summary>
    /// The switches of the silent and offline modes:
    /// /install /license:&lt;zip&gt; /zip:&lt;archive&gt; /dir:&lt;folder&gt; [/vp] [/mm] [/verbose],
    /// /uninstall /license:&lt;zip&gt; /dir:&lt;folder&gt; [/verbose],
    /// /offline /license:&lt;zip&gt; [/dir:&lt;folder&gt;].
    /// </summary>
    public class CommandLineArgs
    {
        public string ExePath { get; }
        public Mode Mode { get; }
        public string LicenseZip { get; }
        public string InstallZip { get; }
        public string Directory { get; set; }
        public InstallFlags InstallFlags { get; }
        public bool Verbose { get; }

        /// <summary>
        /// Null when no argument follows the executable, false when a switch is unknown or a
        /// required value is missing, else true.
        /// </summary>
        public bool? Valid { get; }

        /// <param name="args">The arguments as Environment.GetCommandLineArgs gives them, the
        /// executable first.</param>
        public CommandLineArgs(string[] args)
        {
            ExePath = args[0];
            if (args.Length < 2)
            {
                return;
            }

            bool valid = true;
            for (int i = 1; i < args.Length; i++)
            {
                string arg = args[i];
                int colon = arg.IndexOf(':');
                string name = (colon < 0 ? arg : arg.Substring(0, colon)).ToLower();
                string value = colon < 0 ? null : arg.Substring(colon + 1);

                switch (name)
                {
                    case "/install":
                    case "/uninstall":
                    case "/offline":
                        valid &= Mode == Mode.None && value == null;
                        Mode = (Mode)Enum.Parse(typeof(Mode), name.Substring(1), true);
                        break;
                    case "/license":
                        LicenseZip = value;
                        break;
                    case "/zip":
                        InstallZip = value;
                        break;
                    case "/dir":
                        Directory = value;
                        break;
                    case "/vp":
                        InstallFlags |= InstallFlags.InstallVP;
                        break;
                    case "/mm":
                        InstallFlags |= InstallFlags.InstallMM;
                        break;
                    case "/verbose":
                        Verbose = true;
                        break;
                    default:
                        valid = false;
                        break;
                }
            }

            valid &= Mode != Mode.None && !string.IsNullOrEmpty(LicenseZip);
            if (Mode == Mode.Install)
            {
                valid &= !string.IsNullOrEmpty(InstallZip);
            }
            if (Mode == Mode.Install || Mode == Mode.Uninstall)
            {
                valid &= !string.IsNullOrEmpty(Directory);
            }
            Valid = valid;
        }
    }
}
