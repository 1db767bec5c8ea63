using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>SetupMerge run as its users run it, in its own process, with the per-user folders in a temporary home.</summary>
    public class SetupMergeTests : IDisposable
    {
        readonly string home = Path.Combine(Path.GetTempPath(), "setupmerge-" + Guid.NewGuid().ToString("N"));
        string UserDb => home + "/.config/snmpLocal.db";
        string SettingsDir => home + "/.local/share/Valrelin/SylaRen.exe_Url_x/1.8.0.0";
        static readonly string SharedDb = TestEnv.Shared + "/snmpLocal.db", SharedConfig = TestEnv.Shared + "/user.config";

        public SetupMergeTests()
        {
            Directory.CreateDirectory(home + "/.config");
            Directory.CreateDirectory(SettingsDir);
            Directory.CreateDirectory(TestEnv.Shared);
            File.Delete(SharedDb);
            File.Delete(SharedConfig);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
            File.Delete(SharedDb);
            File.Delete(SharedConfig);
        }

        /// <summary>Runs SetupMerge.exe under a terminal (it waits for a key after an error) and answers its key press.</summary>
        string RunSetupMerge()
        {
            var psi = new ProcessStartInfo("script", "-qec \"mono SetupMerge.exe\" /dev/null")
            {
                WorkingDirectory = TestEnv.SetupMergeDir, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true
            };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = home + "/.config";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = home + "/.local/share";
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write("x");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                return output;
            }
        }

        [Fact]
        public void PerUserDatabaseAndSettingsMoveToTheSharedFolder()
        {
            File.WriteAllText(UserDb, "per-user database");
            File.WriteAllText(SettingsDir + "/user.config", "<?xml version=\"1.0\"?><configuration><userSettings /></configuration>");

            RunSetupMerge();

            Assert.False(File.Exists(UserDb));
            Assert.Equal("per-user database", File.ReadAllText(SharedDb));
            Assert.False(File.Exists(SettingsDir + "/user.config"));
            Assert.Contains("userSettings", File.ReadAllText(SharedConfig));
        }

        [Fact]
        public void EmptyDatabaseIsReplacedByTheCleanOneAndShortSettingsAreDeleted()
        {
            File.WriteAllText(UserDb, "");
            File.WriteAllText(SettingsDir + "/user.config", "<configuration/>");

            string output = RunSetupMerge();

            Assert.Contains("clean: ", output);
            Assert.False(File.Exists(UserDb));
            using (var c = new System.Data.SQLite.SQLiteConnection("Data Source=" + SharedDb + ";FailIfMissing=True;"))
            using (var cmd = new System.Data.SQLite.SQLiteCommand("SELECT value FROM settings WHERE field = 'version'", c))
            {
                c.Open();
                Assert.Equal("1.8", cmd.ExecuteScalar());
            }
            Assert.False(File.Exists(SettingsDir + "/user.config"));
            Assert.False(File.Exists(SharedConfig));
            // The permission stage still runs after the short settings are deleted (here it is Windows-only and reports so).
            Assert.Contains("Jegyezze fel", output);
        }

        [Fact]
        public void SharedDatabaseIsKeptUnlessEmpty()
        {
            // an empty shared database with no per-user one is replaced by the clean copy
            File.WriteAllText(SharedDb, "");
            RunSetupMerge();
            Assert.Equal(new FileInfo(TestEnv.SetupMergeDir + "/snmpLocal.db").Length, new FileInfo(SharedDb).Length);

            // a shared database that has content is left alone
            File.WriteAllText(SharedDb, "in use");
            RunSetupMerge();
            Assert.Equal("in use", File.ReadAllText(SharedDb));

            // an empty per-user database is discarded, and the copy onto the existing shared one is refused and reported
            File.WriteAllText(UserDb, "");
            string output = RunSetupMerge();
            Assert.False(File.Exists(UserDb));
            Assert.Equal("in use", File.ReadAllText(SharedDb));
            Assert.Contains("Jegyezze fel", output);
        }
    }
}
