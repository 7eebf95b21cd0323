/*
 * Checks pure rules: packing product GUIDs, classifying installer exit codes and finding named
 * command-line values.
 */
using Intel.DSA.CommonCore.Controllers.Computer;
using Intel.DSA.CommonCore.Helpers;
using System;
using Xunit;

namespace ForceUpgrade.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ProductCodesPackAndUnpackTheWayWindowsInstallerWritesThem()
        {
            var upgradeCode = new Guid("{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}");

            // The packed form reverses the characters of each of the first three groups and swaps
            // the two characters of every byte in the rest: E220B4DB becomes BD4B022E, and 90EA
            // becomes 09AE.
            Assert.Equal("BD4B022E5EA82E9409AEFB747D8E310D", MsiController.EncodeGuid(upgradeCode));
            Assert.Equal(upgradeCode, MsiController.DecodeGuid("BD4B022E5EA82E9409AEFB747D8E310D"));
            Assert.Equal(upgradeCode, MsiController.DecodeGuid("bd4b022e5ea82e9409aefb747d8e310d"));
            // Decoding accepts either case but rejects braces, hyphens and any non-hex character.
            Assert.Throws<FormatException>(() => MsiController.DecodeGuid("{E220B4DB-8AE5-49E2-90EA-BF47D7E813D0}"));
            Assert.Throws<FormatException>(() => MsiController.DecodeGuid("BD4B022E5EA82E9409AEFB747D8E310X"));
        }

        [Fact]
        public void ExitCodesAreClassifiedAsSuccessOrDiskFull()
        {
            Assert.All(new[] { 0, 1641, 3010 }, exitCode => Assert.True(InstallationHelpers.IsInstallerSuccessExitCode(exitCode)));
            Assert.False(InstallationHelpers.IsInstallerSuccessExitCode(1603));
            // 0x80070070 carries 0x70, which is 112, in its low bits; unchecked lets a value above
            // int.MaxValue be written as a negative int.
            Assert.All(new[] { 112, unchecked((int)0x80070070) }, exitCode => Assert.True(InstallationHelpers.IsDiskFullExitCode(exitCode)));
            Assert.False(InstallationHelpers.IsDiskFullExitCode(1603));
        }

        [Fact]
        public void ArgValuesAreFoundByNameIgnoringCase()
        {
            var args = new[] { "callingProcessId=12", "other=1", "CALLINGPROCESSID=abc", "callingProcessIdentity=3" };

            // Only exact names match, ignoring case, so callingProcessIdentity is left out;
            // GetArgValue returns the first match, or null when nothing matches.
            Assert.Equal(new[] { "12", "abc" }, InstallationHelpers.GetArgValues("callingProcessId", args));
            Assert.Equal("12", InstallationHelpers.GetArgValue("callingprocessid", args));
            Assert.Null(InstallationHelpers.GetArgValue("dsaSourceEnvironment", args));
        }
    }
}
