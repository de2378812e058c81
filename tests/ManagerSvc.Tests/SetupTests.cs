/*
 * Checks that Setup falls back to defaults when Setup.ini, a section, a key or a parseable number
 * is missing, and that setting one key rewrites only that key's line. The constructor and Dispose
 * both delete the file, so each test starts with no Setup.ini and leaves none behind.
 */
using System;
using System.IO;
using Lib;
using Xunit;

namespace ManagerSvc.Tests
{
    /// <summary>
    /// Setup reads Setup.ini in the base directory at each access.
    /// </summary>
    public class SetupTests : IDisposable
    {
        private static readonly string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Setup.ini");

        public SetupTests() => File.Delete(ini);

        public void Dispose() => File.Delete(ini);

        [Fact]
        public void MissingFileSectionOrKeyAndBadNumbersGiveTheDefaults()
        {
            Assert.Equal(11250, Setup.General.Port1);
            Assert.Null(Setup.General.RemotePath);
            Assert.Equal("", Setup.General.SQLServerPassword);

            // Setup.MB.Time reads 5 from this text. Unparsable values (UsageRate=oops, Port1=12x)
            // and absent keys (CPU Time, Version) give their defaults. The spaced "UsageRate =
            // 70.5" still parses.
            File.WriteAllText(ini, "[MB]\nTime=5\nUsageRate=oops\n[CPU]\nUsageRate = 70.5\n[General]\nPort1=12x\n");
            Assert.Equal(5, Setup.MB.Time);
            Assert.Equal(60, Setup.CPU.Time);
            Assert.Equal(70.5f, Setup.CPU.UsageRate);
            Assert.Equal(90f, Setup.MB.UsageRate);
            Assert.Equal(11250, Setup.General.Port1);
            Assert.Equal("v1.0.1", Setup.General.Version);
        }

        [Fact]
        public void WritingOneKeyKeepsTheRestOfTheFile()
        {
            // This is written while no file exists, and the next line reads it back, so a set
            // works without an existing Setup.ini.
            Setup.Svc.Install = "RENVEVIAHelperSvc";
            Assert.Equal("RENVEVIAHelperSvc", Setup.Svc.Install);

            File.WriteAllText(ini, "[General]\nIP=10.0.0.1\n[Svc]\nInstall=Old\n\n[Email]\nHour=3\n");
            Setup.Svc.Install = "";
            Assert.Equal("", Setup.Svc.Install);
            Assert.Equal("10.0.0.1", Setup.General.IP);
            Assert.Equal(3, Setup.Email.Hour);
            // Carriage returns are dropped so the comparison holds for either line ending. Only
            // the Install line changes; the blank line and the other sections come back as
            // written.
            Assert.Equal("[General]\nIP=10.0.0.1\n[Svc]\nInstall=\n\n[Email]\nHour=3\n", File.ReadAllText(ini).Replace("\r", ""));
        }
    }
}
