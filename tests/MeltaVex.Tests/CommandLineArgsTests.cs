/*
 * Checks how CommandLineArgs reads a command line. The first element becomes ExePath, and later
 * switches set the mode, paths and flags. Valid may be true, false or null.
 */
using Xunit;

namespace MeltaVex.Tests
{
    public class CommandLineArgsTests
    {
        [Fact]
        public void InstallLineGivesItsModePathsFlagsAndVerbose()
        {
            var args = new CommandLineArgs(new[] { @"C:\MeltaVex.exe", "/install", @"/license:C:\lic.zip", @"/zip:C:\pkg\MeltaVex-Main.zip", @"/dir:C:\Target", "/vp", "/mm", "/verbose" });

            Assert.True(args.Valid);
            Assert.Equal(@"C:\MeltaVex.exe", args.ExePath);
            Assert.Equal(Mode.Install, args.Mode);
            Assert.Equal(@"C:\lic.zip", args.LicenseZip);
            Assert.Equal(@"C:\pkg\MeltaVex-Main.zip", args.InstallZip);
            Assert.Equal(@"C:\Target", args.Directory);
            Assert.Equal(InstallFlags.InstallVP | InstallFlags.InstallMM, args.InstallFlags);
            Assert.True(args.Verbose);
        }

        /// <summary>
        /// Each row must be refused. The rows cover an unknown /quiet switch, an install without
        /// /zip, an empty /license: value and a line with no mode switch.
        /// </summary>
        [Theory]
        [InlineData("/install", "/license:l.zip", "/zip:p.zip", "/dir:d", "/quiet")]
        [InlineData("/install", "/license:l.zip", "/dir:d")]
        [InlineData("/uninstall", "/license:l.zip")]
        [InlineData("/offline", "/license:")]
        [InlineData("/license:l.zip", "/dir:d")]
        public void UnknownSwitchOrMissingRequiredValueIsInvalid(params string[] switches)
        {
            // Element 0 is taken as the executable path, so the switches are copied in from index
            // 1.
            var line = new string[switches.Length + 1];
            line[0] = "MeltaVex.exe";
            switches.CopyTo(line, 1);

            Assert.False(new CommandLineArgs(line).Valid);
        }

        /// <summary>
        /// Valid is a nullable bool, and a line holding only the executable gives null rather than
        /// false.
        /// </summary>
        [Fact]
        public void NoArgumentGivesValidNull()
        {
            Assert.Null(new CommandLineArgs(new[] { "MeltaVex.exe" }).Valid);
        }
    }
}
