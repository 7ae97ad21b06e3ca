/*
 * Checks how CliParser reads its switches: letter case does not matter, /quiet works like /silent,
 * a value switch takes the argument right after it, and ClearSensitiveData drops the password and
 * import path but leaves IsSilent as it was.
 */
using SyteTec.App.Services;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class CliParserTests
    {
        [Fact]
        public void EveryStartModeIsReadInAnyLetterCase()
        {
            var parser = new CliParser();
            // Every switch is written in a different letter case, and each value comes directly
            // after its own switch.
            parser.Parse(new[] { "/SILENT", "/Install-Service", "/IMPORT-CONFIG", "C:\\Deploy\\Profiles.json", "/Set-Admin-Password", "GeHeim" });

            Assert.True(parser.IsSilent);
            Assert.True(parser.InstallService);
            Assert.Equal("C:\\Deploy\\Profiles.json", parser.ImportConfigPath);
            Assert.Equal("GeHeim", parser.AdminPasswordToSet);

            var quiet = new CliParser();
            quiet.Parse(new[] { "/Quiet" });
            Assert.True(quiet.IsSilent);
        }

        [Fact]
        public void ValueSwitchWithoutValueSetsNothing()
        {
            var importOnly = new CliParser();
            // /import-config is the last argument, so it has no value to take. The flag switch
            // before it still counts.
            importOnly.Parse(new[] { "/silent", "/import-config" });
            Assert.True(importOnly.IsSilent);
            Assert.Null(importOnly.ImportConfigPath);

            var passwordOnly = new CliParser();
            passwordOnly.Parse(new[] { "/set-admin-password" });
            Assert.Null(passwordOnly.AdminPasswordToSet);
        }

        [Fact]
        public void ClearSensitiveDataDropsPasswordAndImportPath()
        {
            var parser = new CliParser();
            parser.Parse(new[] { "/import-config", "profiles.json", "/set-admin-password", "pw", "/silent" });

            parser.ClearSensitiveData();

            Assert.Null(parser.ImportConfigPath);
            Assert.Null(parser.AdminPasswordToSet);
            // Only the two values taken from the arguments are cleared. The plain flag keeps its
            // value.
            Assert.True(parser.IsSilent);
        }
    }
}
