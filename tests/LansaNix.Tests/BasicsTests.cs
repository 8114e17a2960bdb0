/*
 * xUnit checks of the library's basics. They cover Logator writing to the file set by
 * InitializeQualaroLog and dropping Debug lines outside debug mode, and Settings values from a
 * configuration file with fallbacks. They also cover Implementation's version data,
 * Utils.ExeCommand finishing when a tool fills standard error, and SystemFeatures reading eth0's
 * hardware address. Several tests first point the static Logator at a new file, so they rely on
 * that shared state.
 */
using System;
using System.IO;
using RenbeBex;
using RenbeBex.util;
using Xunit;

namespace LansaNix.Tests
{
    public class BasicsTests
    {
        [Fact]
        public void LogatorWritesEveryKindAndInnerExceptions()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Logator.InitializeQualaroLog(folder, "logs", "test.log", false);
            Logator.Debug("debug line");
            Logator.Info("info line");
            Logator.Warning("warning line");
            Logator.Fatal("fatal line");
            Logator.Error("error line", new Exception("outer", new InvalidOperationException("inner cause")));
            string text = File.ReadAllText(Path.Combine(folder, "logs", "test.log"));
            // The test never logs OSVersion itself, so that text has to come from Logator.
            Assert.Contains("OSVersion", text);
            Assert.DoesNotContain("debug line", text);
            Assert.Contains("info line", text);
            Assert.Contains("warning line", text);
            Assert.Contains("fatal line", text);
            Assert.Contains("outer", text);
            Assert.Contains("INNER EXCEPTION:inner cause", text);

            Logator.InitializeQualaroLog(folder, "logs", "debug.log", true);
            Logator.Debug("debug line");
            Assert.Contains("debug line", File.ReadAllText(Path.Combine(folder, "logs", "debug.log")));
        }

        [Fact]
        public void SettingsReadTheFileAndFallBackToDefaults()
        {
            Logator.InitializeQualaroLog(Path.GetTempPath(), "lansanix-tests", "settings.log", true);
            Assert.Equal("from the file", Settings.ConfigurationSettings("testKey", "default"));
            Assert.Equal("default", Settings.ConfigurationSettings("noSuchKey", "default"));
            // With no default given, null is expected even for a key the file defines.
            Assert.Null(Settings.ConfigurationSettings("testKey"));
            string temp = (string)Settings.ConfigurationSettings("tempFile");
            Assert.Equal(Path.GetFullPath("tmpfiles"), Path.GetFullPath(Path.GetDirectoryName(temp)));
            Assert.True(Directory.Exists("tmpfiles"));
            // tempFile yields a new path inside a tmpfiles folder under the working directory; the
            // folder must exist but the file must not.
            Assert.False(File.Exists(temp));
        }

        [Fact]
        public void ImplementationGivesVersionInformation()
        {
            Version v = Implementation.AssemblyVersion;
            Assert.Equal("LansaNix", Implementation.AssemblyName);
            Assert.Equal(string.Format("1.2.826.0.1.3680043.2.403.1.40.{0}.{1}.{2}.{3}", v.Major, v.Minor, v.Build, v.Revision), Implementation.ClassUID);
            Assert.Equal(string.Format("LansaNix_{0}.{1}", v.Major, v.Minor), Implementation.VersionName);
            Assert.Equal("false", Implementation.BypassAlma);
        }

        [Fact]
        public void ExeCommandReadsAToolThatFillsStandardErrorFirst()
        {
            Logator.InitializeQualaroLog(Path.GetTempPath(), "lansanix-tests", "tools.log", true);
            // 200000 bytes on standard error, more than its pipe holds, then a line on standard output.
            var run = System.Threading.Tasks.Task.Run(() => Utils.ExeCommand("/bin/sh", "-c \"yes x | head -c 200000 >&2; echo done\""));
            // The 30-second wait fails the test instead of hanging it if ExeCommand stalls on the
            // full standard error pipe.
            Assert.True(run.Wait(30000));
        }

        [Fact]
        public void PhysicalAddressIsEth0sAddress()
        {
            string eth0 = File.ReadAllText("/sys/class/net/eth0/address").Trim().Replace(":", "");
            // With the colons removed, the hex digits of the file parse as one unsigned number,
            // which must equal GetPhysicalAddress.
            Assert.Equal(Convert.ToUInt64(eth0, 16), new SystemFeatures().GetPhysicalAddress());
        }
    }
}
