using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>The service's pipe to the UI (the proxy test, LocalDbSaved, the log roll, the UI's requests) and its start-up upkeep.</summary>
    public partial class ServiceTests
    {
        /// <summary>
        /// Every test in the process uses this one client, which is created on the first read of
        /// Client. Its pipe name matches the static Pipe server, and creating it also pauses 1.5
        /// seconds before the client is handed out.
        /// </summary>
        static readonly Lazy<PipeClient> client = new Lazy<PipeClient>(() =>
        {
            var c = new PipeClient("SylaRenServicePipeTests");
            Thread.Sleep(1500);
            return c;
        });
        static PipeClient Client => client.Value;

        [Fact]
        public void TestProxyOverThePipeSendsASayRoger()
        {
            var answer = Client.SendMessageGetAnswerAsync(new PiperMessage { Task = "TestProxy" }, 30).Result;

            Assert.StartsWith("TestProxy", answer.Task);
            Assert.Equal("OK", answer.Result);
            var sayRoger = JsonConvert.DeserializeObject<BravilorAPIShared.SayRogerResponse>(answer.Data);
            Assert.Equal("OK", sayRoger.result);
            Assert.Null(sayRoger.badresult);
            Assert.Single(Sent("sayRoger"));
        }

        [Fact]
        public void StartUpUpkeepRestoresUserConfigFromItsBackupAndRemovesDuplicates()
        {
            string userConfig = TestEnv.Shared + "/user.config", good = File.ReadAllText(userConfig);
            // The first run sees an intact user.config and stores its text as the userconfigbackup
            // setting, which the next assert reads back.
            new SylaRenService().StartupUpkeep();
            Assert.Equal(good, TestEnv.Sql("SELECT value FROM settings WHERE field = 'userconfigbackup'"));

            // The file is then broken and two rows with the HP's MAC are added: a printer with an
            // address and a non-printer without one. This gives the second run both a config to
            // restore and a duplicate to remove.
            File.WriteAllText(userConfig, "<configuration>");
            TestEnv.Sql("INSERT INTO deviceTypes (id, name, snmpVersion) VALUES (1, 'HP LaserJet Pro M404dn', 2)");
            TestEnv.Sql("INSERT INTO devices (macAddress, ipAddress, deviceTypesId, status, dateInsert, isPrinter) VALUES (@p0, '127.0.0.2', 1, 0, datetime('now'), 1), (@p0, '', 1, 0, datetime('now'), 0)", Hp);
            new SylaRenService().StartupUpkeep();

            Assert.Equal(good, File.ReadAllText(userConfig));
            Assert.Equal(1L, TestEnv.Sql("SELECT count(*) FROM devices"));
            Assert.Equal(4L, Dev("status", Hp));   // the type's SNMP v2 written into the status
        }

        [Fact]
        public void LocalDbSavedReachesAPipeClient()
        {
            var received = new List<string>();
            EventHandler<string> onSaved = (s, data) => { lock (received) received.Add(data); };
            Program.LocalDbChangedEvent += onSaved;
            // Reading Client creates the pipe client before the event fires, so a client is
            // already connected to receive the notification.
            _ = Client;
            Discovery.FireLocalDbSavedEvent(this, "LocalDbSaved test");
            // Each queued notification waits 5 seconds, those of earlier tests included.
            Assert.NotNull(Wait(() => { lock (received) return received.Contains("LocalDbSaved test") ? "" : null; }, 180));
            Program.LocalDbChangedEvent -= onSaved;
        }

        [Fact]
        public void LogRollOverThePipeRollsTheLogFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sylaren-logroll"), file = Path.Combine(dir, "SylaRenService.log");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // This size-rolled appender lives in a repository of its own, named with a fresh GUID,
            // so its file is kept apart from other logging. The folder is deleted first so that no
            // .1 file from an earlier run is read.
            var appender = new CallableRollingFileAppender { File = file, Layout = new PatternLayout("%message%newline"), RollingStyle = RollingFileAppender.RollingMode.Size, MaxSizeRollBackups = 5 };
            appender.ActivateOptions();
            var repository = LogManager.CreateRepository("LogRoll-" + Guid.NewGuid());
            BasicConfigurator.Configure(repository, appender);
            var log = LogManager.GetLogger(repository.Name, "LogRoll");

            log.Info("before");
            Client.SendMessage("LogRoll").Wait();
            // The LogRoll task shows up only as the appender's rollBeforeNextAppend flag, which is
            // polled for up to 10 seconds. The asserts then check that "before" ended in .1 and
            // "after" in the new file.
            Assert.NotNull(Wait(() => appender.rollBeforeNextAppend ? "" : null, 10));
            log.Info("after");
            // Shutdown closes the appender, so both files are complete before they are read.
            repository.Shutdown();

            Assert.Equal("before", File.ReadAllText(file + ".1").Trim());
            Assert.Equal("after", File.ReadAllText(file).Trim());
        }

        [Fact]
        public void UiRequestsAreAnsweredUnderTheirTask()
        {
            // The UI saves the discovery settings, then asks; the answer comes at once, the result when the run ends.
            Squirrel.Default.discoveryType = 2;
            Squirrel.Default.ipRange = "127.0.0.4";
            Squirrel.Default.Save();
            PiperMessage returned = null;
            // DiscoveryReturned is static on PipeClient, so the handler is removed again after the
            // wait.
            EventHandler<DiscoveryReturnedEventArgs> onReturned = (s, e) => returned = e.ResultPipeMessage;
            PipeClient.DiscoveryReturned += onReturned;
            Assert.Equal("A felderítés elindult.", Client.SendMessageGetAnswerAsync(new PiperMessage { Task = "Discover" }, 10).Result.Data);
            Assert.Equal("1", Wait(() => returned, 60)?.Data);
            PipeClient.DiscoveryReturned -= onReturned;

            var added = Client.SendMessageGetAnswerAsync(new PiperMessage { Task = "AddSingleDevice", Data = "127.0.0.2" }, 30).Result;
            Assert.StartsWith("AddSingleDevice", added.Task);
            Assert.Equal("OK", added.Data);
            // For the toggle only the pipe answer's Result is checked. For the delete, Data must
            // be OK and the HP's row must be gone afterwards.
            Assert.Equal("OK", Client.SendMessageGetAnswerAsync(new PiperMessage { Task = "ToggleDevice", Data = Lexmark }, 30).Result.Result);
            Assert.Equal("OK", Client.SendMessageGetAnswerAsync(new PiperMessage { Task = "DeleteDevice", Data = Hp }, 30).Result.Data);
            Assert.Null(Dev("id", Hp));
        }
    }
}
