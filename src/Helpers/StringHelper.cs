namespace MeltaVex.Helpers
{
    public static class StringHelper
    {
        public const string ProductName = "MeltaVex Installer";
        public const string CurrentVersion = "1";
        public const string Version = "1.0.0";

        public const string LEADTOOLSRegistryKey = @"SOFTWARE\MeltaVex";
        public const string InstallerRegistryKey = LEADTOOLSRegistryKey + @"\" + ProductName;
        public const string LEADTOOLSRegistryKeyCurrentVersion = LEADTOOLSRegistryKey + @"\" + CurrentVersion;
        public const string LEADTOOLSOtherRegistryKeyCurrentVersion = @"SOFTWARE\WOW6432Node\MeltaVex\" + CurrentVersion;

        /// <summary>
        /// The archive names of the main evaluation package.
        /// </summary>
        public static readonly string[] MainEvaluationAbbreviation = { "MeltaVex-Main.zip" };

        /// <summary>
        /// The file name prefix of the virtual-printer client's archives.
        /// </summary>
        public const string VPClientAbbreviation = "MeltaVex-VPClient";

        public static string SaveLocation { get; set; }
        public static string InstallLocation { get; set; }
    }
}
