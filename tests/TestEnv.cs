using System;
using System.Data.SQLite;
using System.IO;
using MelleVan.Properties;
using Xunit;

// Every test shares one settings file and one database under CommonApplicationData, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>What the tests share: the stand-ins' addresses, a fresh database, the settings pointed at the server stand-in.</summary>
    static class TestEnv
    {
        public const string ServerUrl = "http://127.0.0.1:8089/service.json/";
        public const string ServerPassword = "stand-in-password";
        /// <summary>The server stand-in's request log: one JSON line per request (stubs/start-standins.sh).</summary>
        public static readonly string ServerLog = (Environment.GetEnvironmentVariable("STANDIN_DIR") ?? "/tmp/sylaren-standins") + "/server.log";
        public static readonly string Shared = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Belbenor";
        public static readonly string DbPath = Shared + "/snmpLocal.db";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>SetupMerge's output: its exe and the clean database its build makes (BuildTag: see Directory.Build.props).</summary>
        public static readonly string SetupMergeDir = Path.GetFullPath(Path.Combine(Bin, "../../../../SetupMerge",
            string.IsNullOrEmpty(Environment.GetEnvironmentVariable("BuildTag")) ? "bin" : "bin." + Environment.GetEnvironmentVariable("BuildTag"), "Debug/net48"));

        /// <summary>The clean database that SetupMerge's build makes, copied to the shared folder and given the program's password.</summary>
        public static void FreshDatabase()
        {
            Directory.CreateDirectory(Shared);
            File.Copy(Path.Combine(SetupMergeDir, "snmpLocal.db"), DbPath, true);
            using (var c = new SQLiteConnection("Data Source=" + DbPath + ";FailIfMissing=True;"))
            {
                c.Open();
                c.ChangePassword("<database-password>");
            }
        }

        /// <summary>Runs SQL on the shared database (the test's own set-up and checks).</summary>
        public static object Sql(string sql, params object[] values)
        {
            using (var c = new SQLiteConnection("Data Source=" + DbPath + ";FailIfMissing=True;Password=<database-password>"))
            using (var cmd = new SQLiteCommand(sql, c))
            {
                c.Open();
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>Points the programs' settings at the server stand-in and saves them to the shared user.config.</summary>
        public static void UseServerStandIn()
        {
            Directory.CreateDirectory(Shared);
            Squirrel.Default.wsdl_url = ServerUrl;
            Squirrel.Default.password = ServerPassword;
            Squirrel.Default.Save();
        }
    }
}
