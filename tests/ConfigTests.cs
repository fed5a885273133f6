/*
 * Checks the configuration types. The tests cover how AppConfig.Sanitize upgrades a config without
 * a version and fills defaults from RuntimeConfig, and how AppConfig.Copy yields an equal config
 * that owns its lists. They also check that exclude and signing lists compare regardless of order,
 * and how AssemblyFullName parses full names and falls back on other text.
 */
using System;
using System.Globalization;
using DALRORO.AssemblyInjector.Engine.Common;
using DALRORO.Profiler.Common;
using DALRORO.Profiler.Config;
using DALRORO.SigningUtilities;
using Xunit;

namespace DALRORO.Profiler.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SanitizeUpgradesOldOutputFolderAndFillsDefaults()
        {
            // No Version is set, so Sanitize treats the config as old and rewrites the old
            // $(AppDir)-Profiled folder to $(AppDir).
            AppConfig old = new AppConfig { OutputFolder = "$(AppDir)-Profiled" };
            AppConfig.Sanitize(old);
            Assert.Equal("$(AppDir)", old.OutputFolder);
            Assert.Equal(RuntimeConfig.Instance.ReportFolderNetFull, old.ReportFolderNetFull);
            Assert.Equal(RuntimeConfig.Instance.ReportFolderNetCF, old.ReportFolderNetCF);
            Assert.Equal(RuntimeConfig.Instance.ServerControlPort, old.ServerControlPort);
            AppConfig same = new AppConfig { OutputFolder = "$(AppDir)" };
            AppConfig.Sanitize(same);
            // The upgraded config equals one written with $(AppDir) from the start, so the upgrade
            // leaves no other difference.
            Assert.True(old.Equals(same));

            // With Version 1 the same folder is kept, and a non-default port survives Sanitize.
            AppConfig current = new AppConfig { Version = 1, OutputFolder = "$(AppDir)-Profiled", ServerControlPort = 80 };
            AppConfig.Sanitize(current);
            Assert.Equal("$(AppDir)-Profiled", current.OutputFolder);
            Assert.Equal(80, current.ServerControlPort);
        }

        [Fact]
        public void CopyGivesAnEqualConfigWithItsOwnLists()
        {
            AppConfig copy = new AppConfig();
            // Equals compares by value, so Copy must carry every field that Equals looks at.
            AppConfig.Copy(Runtime.Config, copy);
            Assert.True(copy.Equals(Runtime.Config));

            AppConfig other = new AppConfig();
            AppConfig.Copy(copy, other);
            other.ExcludeFiles.Add("*.pdb");
            // Adding to the second copy's list leaves the first empty, which shows Copy built new
            // lists instead of sharing them. The assertion also expects Runtime.Config to have no
            // exclude files.
            Assert.Empty(copy.ExcludeFiles);
            Assert.False(other.Equals(copy));
        }

        [Fact]
        public void ListsCompareWithoutRegardToOrder()
        {
            ExcludeFileList ab = new ExcludeFileList { "a", "b" };
            Assert.True(ab.Equals(new ExcludeFileList { "b", "a" }));
            Assert.False(ab.Equals(new ExcludeFileList { "a", "c" }));
            // A subset is not equal, so the comparison checks the count as well as membership.
            Assert.False(ab.Equals(new ExcludeFileList { "a" }));

            SigningSetting sign = new SigningSetting { Action = SigningAction.Sign, KeyContainer = "k", PublicKey = new byte[] { 1, 2 } };
            SigningSetting strip = new SigningSetting { Action = SigningAction.Strip, PublicKey = new byte[] { 1, 3 } };
            SigningSettingList list = new SigningSettingList { sign, strip };
            // Clones in swapped order still compare equal, so settings are compared by value, key
            // bytes included.
            Assert.True(list.Equals(new SigningSettingList { strip.Clone(), sign.Clone() }));
            SigningSetting otherKey = sign.Clone();
            otherKey.PublicKey = new byte[] { 1, 3 };
            // Changing one byte of one setting's PublicKey is enough to make the lists differ.
            Assert.False(list.Equals(new SigningSettingList { strip, otherKey }));
        }

        [Fact]
        public void AssemblyFullNameReadsFullNamesOnly()
        {
            AssemblyFullName full = new AssemblyFullName("Sample.App, Version=1.2.3.4, Culture=neutral, PublicKeyToken=b77a5c561934e089");
            Assert.Equal("Sample.App", full.Name);
            Assert.Equal(new Version(1, 2, 3, 4), full.Version);
            // Culture=neutral reads as the invariant culture.
            Assert.Equal(CultureInfo.InvariantCulture, full.Culture);
            Assert.Equal("b77a5c561934e089", full.PublicKeyToken);

            AssemblyFullName unsigned = new AssemblyFullName("Sample, Version=1.0.0.0, Culture=en-US, PublicKeyToken=null");
            Assert.Equal("en-US", unsigned.Culture.Name);
            // PublicKeyToken=null reads as a null token, not as the text "null".
            Assert.Null(unsigned.PublicKeyToken);

            AssemblyFullName other = new AssemblyFullName("just text");
            Assert.Equal("", other.Name);
            Assert.Equal(new Version(0, 0, 0, 0), other.Version);
        }
    }
}
