using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BravilorCommonMethods;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The server's whatsUp tasks, queued at the server stand-in and run by the service's own WhatsUpper.</summary>
    public class WhatsUpperTests : IDisposable
    {
        const string Hp = ServiceTests.Hp;
        static readonly HttpClient http = new HttpClient();
        readonly Program program = new Program();
        /// <summary>
        /// Passed to every PollAsync; BadDatabaseIsRetriedAndOnlyThenAsked expects the poll to
        /// cancel it.
        /// </summary>
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Several tests build a new one after changing the database or settings, before polling.
        /// </summary>
        WhatsUpper whatsUpper;
        /// <summary>
        /// Id of the last task queued, either by Poll or by a direct admin/task post; Answer looks
        /// for replies carrying this id.
        /// </summary>
        string taskId;

        public WhatsUpperTests()
        {
            TestEnv.FreshDatabase();
            File.Delete(TestEnv.Shared + "/user.config");   // default settings, whatever an earlier test saved
            Squirrel.Default.Reload();
            TestEnv.UseServerStandIn();
            // The pipe server is static, so it is created only by the first test that gets here
            // and reused afterwards.
            Program.PipeServerOfService = Program.PipeServerOfService ?? new PipeServer("WhatsUpperTestsPipe");
            // Seeds one device type with one OID group ('pages'), one counter OID polled every 60,
            // and device 1 with status 4 and serial PHBQB12345; @p0 is DateTime.Now and @p1 is Hp.
            TestEnv.Sql("INSERT INTO deviceTypes VALUES (1, 'HP LaserJet Pro M404dn', 2); INSERT INTO oidTypes VALUES (1, 'counter', 60);" +
                "INSERT INTO oidGroups VALUES (1, 'pages', 0, @p0); INSERT INTO deviceTypesOidGroups VALUES (1, 1);" +
                "INSERT INTO oidDictionaries VALUES (1, 1, 'prtMarkerLifeCount', '1.3.6.1.2.1.43.10.2.1.4.1.1', 1, @p0);" +
                "INSERT INTO devices VALUES (1, @p1, '127.0.0.2', 1, 4, @p0, 1, 'PHBQB12345', NULL);", DateTime.Now, Hp);
            while ((string)Post("service.json/whatsUp", new { password = new { password = TestEnv.ServerPassword } })["soapRequest"] != "none") { }
            whatsUpper = new WhatsUpper(program);
        }

        /// <summary>
        /// Stops the scheduler that program owns, so no timer keeps polling once the test is over.
        /// </summary>
        public void Dispose() => program.StopScheduler();

        /// <summary>
        /// Blocks on .Result and parses the reply as JSON, so a non-JSON answer throws in the test,
        /// not in the service.
        /// </summary>
        static JObject Post(string path, object body) =>
            JObject.Parse(http.PostAsync("http://127.0.0.1:8089/" + path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result);

        /// <summary>Queues the task at the server stand-in (unless null), runs one poll and returns the requests the poll made.</summary>
        async Task<List<JObject>> Poll(object task = null)
        {
            if (task != null)
                taskId = (string)Post("admin/task", task)["taskId"];
            // Counts the log lines written so far, so that only the lines this poll appends are
            // returned; each line is one JSON object with action and body.
            int seen = File.ReadAllLines(TestEnv.ServerLog).Length;
            await whatsUpper.PollAsync(cts);
            return File.ReadAllLines(TestEnv.ServerLog).Skip(seen).Select(JObject.Parse).ToList();
        }

        /// <summary>sayRoger or sayNegative: how the poll answered the last task queued.</summary>
        string Answer(List<JObject> requests) =>
            (string)requests.LastOrDefault(r => (string)r["body"]["taskId"] == taskId && ((string)r["action"]).StartsWith("say"))?["action"];

        /// <summary>
        /// Single throws when the action is missing or was sent more than once, which makes that an
        /// assertion too.
        /// </summary>
        static JToken Body(List<JObject> requests, string action) => requests.Single(r => (string)r["action"] == action)["body"];

        [Fact]
        public async Task EmptyQueueAndControllerData()
        {
            // With an empty queue the poll makes exactly one request and then records "none", not
            // running, and a next poll time in the future.
            var requests = await Poll();
            Assert.Equal(new[] { "whatsUp" }, requests.Select(r => (string)r["action"]));
            Assert.Equal("none", Program.serviceStatus.LastWhatsupTask);
            Assert.False(Program.serviceStatus.WhatsupRunning);
            Assert.True(Program.serviceStatus.NextWhatsupTime > DateTime.Now);

            requests = await Poll(new { soapRequest = "controllerData" });
            Assert.Equal(Environment.MachineName, (string)Body(requests, "controllerData")["controllerData"]["hostname"]);
            Assert.Equal("sayRoger", Answer(requests));
        }

        [Fact]
        public async Task DictionaryFrequenciesAndSettingsAreStored()
        {
            var requests = await Poll(new { soapRequest = "syncDictionary", soapResponseDict = new {
                groups = new[] { new { id = 2, name = "toner", priority = 0, lastSync = DateTime.Now } },
                types = new[] { new { id = 2, name = "level", frequency = 120 } },
                dictionary = new[] {
                    new { id = 2, oidGroupsId = 2, name = "toner level", oid = "1.3.6.1.2.1.43.11.1.1.9.1.1", oidTypesId = 2, lastSync = DateTime.Now },
                    new { id = 3, oidGroupsId = 2, name = "sysName", oid = "SNMPv2-MIB::sysName.0", oidTypesId = 2, lastSync = DateTime.Now } },
                connections = new[] { new { name = "HP LaserJet Pro M404dn", oidGroupsId = 2 } } } });
            Assert.Equal("sayRoger", Answer(requests));
            // The symbolic name SNMPv2-MIB::sysName.0 is stored as its numeric OID,
            // 1.3.6.1.2.1.1.5.0.
            Assert.Equal("1.3.6.1.2.1.1.5.0", TestEnv.Sql("SELECT oid FROM oidDictionaries WHERE id = 3"));
            // Device type 1 already had group 1; the connection adds group 2, so the count goes
            // from 1 to 2.
            Assert.Equal(2L, TestEnv.Sql("SELECT count(*) FROM deviceTypesOidGroups WHERE deviceTypesId = 1"));

            requests = await Poll(new { soapRequest = "syncFrequencies", soapResponseFreq = new { oidTypes = new[] { new { id = 1, name = "counter", frequency = 30 } } } });
            Assert.Equal("sayRoger", Answer(requests));
            Assert.Equal(30L, TestEnv.Sql("SELECT frequency FROM oidTypes WHERE id = 1"));

            // timeshift, frequency and alertFrequency must land in the saved user.config as
            // loglevel, whatsUpFrequency and AlertFrequency: 4, 7 and 9.
            requests = await Poll(new { soapRequest = "syncSettings", soapResponseSet = new { timeshift = 4, frequency = 7, alertFrequency = 9 } });
            Assert.Equal("sayRoger", Answer(requests));
            var settings = XDocument.Load(TestEnv.Shared + "/user.config").Descendants("setting").ToDictionary(s => (string)s.Attribute("name"), s => (string)s.Element("value"));
            Assert.Equal(new[] { "4", "7", "9" }, new[] { settings["loglevel"], settings["whatsUpFrequency"], settings["AlertFrequency"] });
        }

        [Fact]
        public async Task DeviceTasks()
        {
            TestEnv.Sql("UPDATE devices SET status = 5");   // Monitored, as the licence server never grants it
            whatsUpper = new WhatsUpper(program);
            var requests = await Poll(new { soapRequest = "syncDevices" });
            Assert.Equal(Hp, (string)Body(requests, "syncDevices")["devices"].Single()["macAddress"]);
            Assert.Equal("sayRoger", Answer(requests));
            // The stand-in licenses nothing: the Monitored bit goes, the SNMP v2 bit stays.
            Assert.Equal(4L, TestEnv.Sql("SELECT status FROM devices WHERE id = 1"));
            Assert.Equal("Nincs licenc", TestEnv.Sql("SELECT licenseText FROM devices WHERE id = 1"));

            // A MAC address with no device is refused; the known one is accepted and leaves the
            // devices table empty.
            Assert.Equal("sayNegative", Answer(await Poll(new { soapRequest = "removeDevice", soapResponseDeleteDevice = new { macAddress = "00-00-00-00-00-01" } })));
            Assert.Equal("sayRoger", Answer(await Poll(new { soapRequest = "removeDevice", soapResponseDeleteDevice = new { macAddress = Hp } })));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM devices"));
            Assert.Equal("sayNegative", Answer(await Poll(new { soapRequest = "syncVersions" })));
        }

        [Fact]
        public async Task ReportsAreUploadedInBatchesThenEmptiedByUpdate()
        {
            // Five rows with values 20000 to 20004, all with the same query time, enough to
            // overflow one 600-byte body.
            for (int i = 0; i < 5; i++)
                TestEnv.Sql("INSERT INTO reports (devicesId, oidDictionaryId, value, queryTime) VALUES (1, 1, @p0, @p1)", (20000 + i).ToString(), new DateTime(2024, 5, 6, 7, 8, 9));
            // With a limit this small the upload has to split into several report requests.
            Squirrel.Default.postBodySizeLimit = 600;
            whatsUpper = new WhatsUpper(program);

            var requests = await Poll(new { soapRequest = "report" });
            Assert.Equal("sayRoger", Answer(requests));
            var reports = requests.Where(r => (string)r["action"] == "report").Select(r => r["body"]["reports"]).ToList();
            Assert.True(reports.Count > 1);
            // r is the reports array, its Parent is the property and that property's Parent is the
            // whole body, so each compact body sent must fit in 600 bytes.
            Assert.All(reports, r => Assert.True(Encoding.UTF8.GetByteCount(r.Parent.Parent.ToString(Formatting.None)) <= 600));
            var sent = reports.SelectMany(r => r).ToList();
            // Across all batches the values arrive once each and in insertion order, and every
            // uploaded row is deleted afterwards.
            Assert.Equal(new[] { "20000", "20001", "20002", "20003", "20004" }, sent.Select(r => (string)r["value"]));
            Assert.All(sent, r => Assert.Equal((Hp, "2024-05-06 07:08:09"), ((string)r["macAddress"], (string)r["queryTime"])));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM reports"));

            // An update task must also empty the reports table, here holding one new row.
            TestEnv.Sql("INSERT INTO reports (devicesId, oidDictionaryId, value, queryTime) VALUES (1, 1, '1', @p0)", DateTime.Now);
            Assert.Equal("sayRoger", Answer(await Poll(new { soapRequest = "update" })));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM reports"));
        }

        [Fact]
        public async Task LogSendsRolledFilesAndRemovesThem()
        {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Rendes/logs/";
            Directory.CreateDirectory(dir);
            // The two rolled files are written two and one hours ago and the live log one hour
            // ahead; only the rolled ones may be sent and deleted.
            foreach (var (name, age) in new[] { ("whatsuptest.log.2", -2), ("whatsuptest.log.1", -1), ("whatsuptest.log", 1) })
            {
                File.WriteAllText(dir + name, "log line of " + name);
                File.SetLastWriteTime(dir + name, DateTime.Now.AddHours(age));
            }
            var requests = await Poll(new { soapRequest = "log" });
            Assert.Equal("sayRoger", Answer(requests));
            var messages = requests.Where(r => (string)r["action"] == "log").SelectMany(r => r["body"]["logs"]).Select(l => (string)l["message"]).ToList();
            Assert.Contains("log line of whatsuptest.log.2", messages);
            Assert.Contains("log line of whatsuptest.log.1", messages);
            Assert.DoesNotContain("log line of whatsuptest.log", messages);
            Assert.False(File.Exists(dir + "whatsuptest.log.1") || File.Exists(dir + "whatsuptest.log.2"));
            // The live log is left in place by the service, so the test removes it itself.
            File.Delete(dir + "whatsuptest.log");
        }

        [Fact]
        public async Task DeviceReportAndFullDump()
        {
            var requests = await Poll(new { soapRequest = "deviceReport", soapResponseDeviceReport = new { macAddress = Hp } });
            Assert.Equal("sayRoger", Answer(requests));
            var report = Body(requests, "report")["reports"].Single();
            // A deviceReport sends its reading at once, with the device's MAC and OID 1, and
            // leaves nothing in the reports table.
            Assert.Equal((Hp, 1, "20345"), ((string)report["macAddress"], (int)report["oidDictionaryId"], (string)report["value"]));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM reports"));

            // A dump for one MAC contains that device's serial; an empty MAC dumps more, including
            // the device type and the OID table.
            requests = await Poll(new { soapRequest = "fullDump", soapResponseDump = new { macAddress = Hp } });
            Assert.Equal("sayRoger", Answer(requests));
            Assert.Contains("PHBQB12345", (string)Body(requests, "fullDump")["dump"]);

            requests = await Poll(new { soapRequest = "fullDump", soapResponseDump = new { macAddress = "" } });
            Assert.Equal("sayRoger", Answer(requests));
            Assert.Contains("\"HP LaserJet Pro M404dn\"", (string)Body(requests, "fullDump")["dump"]);
            Assert.Contains("1.3.6.1.2.1.43.10.2.1.4.1.1", (string)Body(requests, "fullDump")["dump"]);
        }

        [Fact]
        public async Task BadDatabaseIsRetriedAndOnlyThenAsked()
        {
            File.WriteAllText(TestEnv.DbPath, "not a database");
            whatsUpper = new WhatsUpper(program);
            // Queued directly, so the following argument-less Polls all answer this taskId.
            taskId = (string)Post("admin/task", new { soapRequest = "controllerData" })["taskId"];
            // With an unreadable database the poll sends nothing. After FreshDatabase one more
            // poll still sends nothing, and only the third answers the task.
            Assert.Empty(await Poll());   // BADDB: the database is read again, the server is not asked
            TestEnv.FreshDatabase();
            Assert.Empty(await Poll());
            Assert.Equal("sayRoger", Answer(await Poll()));

            // More than 10 failed loads cancel the service's token.
            File.WriteAllText(TestEnv.DbPath, "not a database");
            whatsUpper = new WhatsUpper(program);
            // At most 11 polls, stopping as soon as the token is cancelled.
            for (int i = 0; i < 11 && !cts.IsCancellationRequested; i++)
                await Poll();
            Assert.True(cts.IsCancellationRequested);
            // Leaves a usable database for whatever runs next.
            TestEnv.FreshDatabase();
        }

        [Fact]
        public async Task EmptyAnswersAreFailedAnswers()
        {
            await Poll();
            Assert.True(Program.serviceStatus.ServerOk);
            // A server that answers everything with an empty body, but the second whatsUp with a fullDump task.
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8091/");
            listener.Start();
            var asked = new List<string>();
            var _ = Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var ctx = listener.GetContext();
                    string action = ctx.Request.Url.AbsolutePath.Split('/').Last(), body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    lock (asked) asked.Add(action + " " + body);
                    // The listener answers the second whatsUp with task 77, a fullDump of
                    // everything; every other request, including the first whatsUp and the dump
                    // upload, gets an empty body.
                    byte[] answer = Encoding.UTF8.GetBytes(action == "whatsUp" && asked.Count(a => a.StartsWith("whatsUp")) == 2
                        ? "{\"result\":\"OK\",\"soapRequest\":\"fullDump\",\"taskId\":\"77\",\"soapResponseDump\":{\"macAddress\":\"\"}}" : "");
                    ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                    ctx.Response.Close();
                }
            });
            Squirrel.Default.wsdl_url = "http://127.0.0.1:8091/service.json/";
            try
            {
                await whatsUpper.PollAsync(cts);
                Assert.False(Program.serviceStatus.ServerOk);
                // This poll receives task 77. Its dump upload gets an empty answer, which the
                // service must treat as failed and report with sayNegative for "77".
                await whatsUpper.PollAsync(cts);   // the dump upload is answered with nothing
                // The listener thread adds to asked concurrently, so the check reads it under the
                // same lock.
                lock (asked) Assert.Contains(asked, a => a.StartsWith("sayNegative") && a.Contains("\"77\""));
            }
            finally
            {
                listener.Close();
                Squirrel.Default.wsdl_url = TestEnv.ServerUrl;
            }
        }

        [Fact]
        public async Task RefusedPasswordLeavesTheTaskQueued()
        {
            Squirrel.Default.password = "wrong";
            var requests = await Poll(new { soapRequest = "controllerData" });
            Assert.Equal(new[] { "whatsUp" }, requests.Select(r => (string)r["action"]));
            Assert.False(Program.serviceStatus.AuthOk);
            Squirrel.Default.password = TestEnv.ServerPassword;
            // After restoring the password, a poll with no new task picks up the still-queued one
            // and answers it.
            Assert.Equal("sayRoger", Answer(await Poll()));
            Assert.True(Program.serviceStatus.AuthOk);
        }
    }
}
