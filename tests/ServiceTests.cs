using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BravilorCommonMethods;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The main service's device jobs (discovery, add, toggle, delete, reports, alerts) through its own classes, against the printer stand-ins
    /// (127.0.0.2 HP, .3 Xerox, .4 Lexmark, .5 not a printer, .6 SNMP v1 only) and the server stand-in.
    /// </summary>
    public partial class ServiceTests
    {
        public const string Hp = "00-1A-2B-3C-4D-02", Xerox = "00-1A-2B-3C-4D-03", Lexmark = "00-1A-2B-3C-4D-04", Nas = "00-1A-2B-3C-4D-05", Epson = "00-1A-2B-3C-4D-06";
        public static readonly PipeServer Pipe = new PipeServer("SylaRenServicePipeTests");
        readonly int logMark;

        public ServiceTests()
        {
            TestEnv.FreshDatabase();
            // An address with no agent (or a v2 request to the v1-only agent) costs one short timeout.
            Squirrel.Default.SnmpRetry = 1;
            Squirrel.Default.SnmpTimeout = 2;
            TestEnv.UseServerStandIn();
            Program.PipeServerOfService = Pipe;
            logMark = File.Exists(TestEnv.ServerLog) ? File.ReadAllLines(TestEnv.ServerLog).Length : 0;
        }

        /// <summary>The bodies the server stand-in received for an action since the test began.</summary>
        public List<JObject> Sent(string action) => File.ReadAllLines(TestEnv.ServerLog).Skip(logMark).Select(JObject.Parse)
            .Where(l => (string)l["action"] == action).Select(l => (JObject)l["body"]).ToList();

        public static T Wait<T>(Func<T> probe, int seconds = 30) where T : class
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(500))
                if (probe() is T found) return found;
            return null;
        }

        public static string Discover(string ipRange)
        {
            Squirrel.Default.discoveryType = 2;
            Squirrel.Default.ipRange = ipRange;
            return new Discovery().DiscoverAsync().Result;
        }

        static object Dev(string column, string mac) => TestEnv.Sql("SELECT " + column + " FROM devices WHERE macAddress = @p0", mac);

        static void SetMonitored(params string[] macs)
        {
            foreach (var mac in macs)
                TestEnv.Sql("UPDATE devices SET status = status | 1 WHERE macAddress = @p0", mac);
        }

        [Fact]
        public void DiscoveryOfAnIpRangeStoresPrintersAndRegistersThem()
        {
            Assert.Equal("4", Discover("127.0.0.2-127.0.0.6"));

            // Licences are refused, so only the SNMP v2 bit stays; the v1-only Epson gets none.
            Assert.Equal(4L, Dev("status", Hp));
            Assert.Equal(0L, Dev("status", Epson));
            Assert.Equal(1L, TestEnv.Sql("SELECT t.snmpVersion FROM devices d JOIN deviceTypes t ON t.id = d.deviceTypesId WHERE d.macAddress = @p0", Epson));
            Assert.Equal("HP LaserJet Pro M404dn", TestEnv.Sql("SELECT t.name FROM devices d JOIN deviceTypes t ON t.id = d.deviceTypesId WHERE d.macAddress = @p0", Hp));
            Assert.Equal("PHBQB12345", Dev("serial", Hp));
            Assert.Equal("X3ZK001234", Dev("serial", Epson));
            Assert.Equal("Nincs licenc", Dev("licenseText", Lexmark));
            Assert.Equal(0L, Dev("isPrinter", Nas));
            Assert.Equal(4L, TestEnv.Sql("SELECT count(*) FROM devices WHERE isPrinter = 1"));
            Assert.Equal(new[] { Hp, Xerox, Lexmark, Epson }.OrderBy(m => m),
                Sent("getDevices").Single()["devices"].Select(d => (string)d["macAddress"]).OrderBy(m => m));
            // Its dictionary came with the answer.
            Assert.Equal(9L, TestEnv.Sql("SELECT count(*) FROM oidDictionaries"));
        }

        [Fact]
        public void APrinterWhoseCheckTimesOutLeavesNoDeviceTypeBehind()
        {
            // 127.0.0.7 answers its printer check after the timeout: its new type must not be saved without it.
            Assert.Equal("Nem találtunk új eszközt!", Discover("127.0.0.7"));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM devices"));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM deviceTypes"));
        }

        [Fact]
        public void BroadcastDiscoveryFindsAV1OnlyAgent()
        {
            // Each stand-in agent listens on its own loopback address, which a broadcast does not reach, so the
            // "broadcast" goes to the v1-only agent's address: the v2 round finds nothing, the v1 round finds it.
            Squirrel.Default.discoveryType = 1;
            Squirrel.Default.broadcastAddress = "127.0.0.6";
            Assert.Equal("1", new Discovery().DiscoverAsync().Result);
            Assert.Equal("127.0.0.6", Dev("ipAddress", Epson));
            Assert.Equal(Epson, (string)Sent("getDevices").Single()["devices"][0]["macAddress"]);

            Squirrel.Default.broadcastAddress = "";
            Assert.Equal("Hiba történt a felderítés során. Ellenőrizze a broadcast címet!", new Discovery().DiscoverAsync().Result);
        }

        [Fact]
        public void AddSingleDeviceByIp()
        {
            Assert.Equal("OK", new Discovery().AddSingleDeviceAsync("127.0.0.4").Result);
            Assert.Equal("127.0.0.4", Dev("ipAddress", Lexmark));
            Assert.Equal(Lexmark, (string)Sent("getDevices").Single()["devices"][0]["macAddress"]);

            Assert.StartsWith("A(z) 127.0.0.4 címen található eszköz már szerepel", new Discovery().AddSingleDeviceAsync("127.0.0.4").Result);
            Assert.Equal("A megadott címen nincs elérhető eszköz, vagy nem kompatibilis a rendszerrel!", new Discovery().AddSingleDeviceAsync("127.0.0.9").Result);
            Assert.Equal(1L, TestEnv.Sql("SELECT count(*) FROM devices"));
        }

        [Fact]
        public void ToggleOffIsAcceptedToggleOnIsRefusedByTheLicenceServer()
        {
            new Discovery().AddSingleDeviceAsync("127.0.0.2").Wait();
            SetMonitored(Hp);

            Assert.Equal("OK", DeviceManagement.ToggleDevice(Hp).Result);
            Assert.Equal(4L, Dev("status", Hp));
            Assert.Equal("A szerver nem adott licencet az eszköz figyeléséhez.", DeviceManagement.ToggleDevice(Hp).Result);
            Assert.Equal(4L, Dev("status", Hp));
            Assert.Equal(new bool?[] { false, true }, Sent("deviceToggle").Select(b => (bool?)b["monitored"]));
        }

        [Fact]
        public void DeleteDeviceHereAndOnTheServer()
        {
            new Discovery().AddSingleDeviceAsync("127.0.0.2").Wait();
            TestEnv.Sql("INSERT INTO reports (devicesId, oidDictionaryId, value, queryTime) SELECT id, 1, '1', datetime('now') FROM devices");

            Assert.Equal("OK", DeviceManagement.DeleteDevice(Hp, false).Result);
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM devices"));
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM reports"));
            Assert.Equal(Hp, (string)Sent("deviceDelete").Single()["macAddress"]);
            Assert.Equal("Eszköz törlési hiba", DeviceManagement.DeleteDevice(Hp, false).Result);
        }

        [Fact]
        public void ReportCollectionStoresCountersAndSchedulesTheNextRun()
        {
            Discover("127.0.0.3-127.0.0.4");
            SetMonitored(Xerox, Lexmark);
            // A placeholder counter that the Xerox does not have: it answers NoSuchObject, the walk finds nothing.
            TestEnv.Sql("INSERT INTO oidDictionaries VALUES (10, 3, 'colorPages', '1.3.6.1.4.1.253.8.53.13.2.1.6.%hrDevicePrinter%.20.99', 1, @p0)", DateTime.Now);

            TimeSpan? delay = Scheduler.RunSchedulesAsync(new CancellationTokenSource()).Result;

            string Report(string mac, long dictionaryId) => (string)TestEnv.Sql("SELECT r.value FROM reports r JOIN devices d ON d.id = r.devicesId WHERE d.macAddress = @p0 AND r.oidDictionaryId = @p1", mac, dictionaryId);
            Assert.Equal("5120", Report(Xerox, 4));     // %hrDevicePrinter% service index
            Assert.Equal("NoSuchObject", Report(Xerox, 10));
            Assert.Equal("830", Report(Xerox, 5));      // %xcmHrDeviceScanner%
            Assert.Equal("210", Report(Lexmark, 9));    // %LexmarkScanAll%: the scan counters summed
            Assert.Equal("17500", Report(Lexmark, 8));  // a table oid: walked and summed
            Assert.Equal("7016123456789", Report(Lexmark, 2));
            // The next run is the earliest queryTime: the counters' 60 minutes.
            Assert.InRange(delay.Value.TotalMinutes, 59, 60);
            Assert.Equal(4L, TestEnv.Sql("SELECT count(*) FROM schedules WHERE queryTime IS NOT NULL"));
        }

        [Fact]
        public void WithoutMonitoredDevicesTheSchedulerWaitsTheFallback()
        {
            Discover("127.0.0.4");
            TimeSpan? delay = Scheduler.RunSchedulesAsync(new CancellationTokenSource()).Result;
            Assert.InRange(delay.Value.TotalSeconds, 15 * Squirrel.Default.whatsUpFrequency - 2, 15 * Squirrel.Default.whatsUpFrequency);
            Assert.Equal(0L, TestEnv.Sql("SELECT count(*) FROM reports"));

            // A run whose database cannot be read stops: no delay, its token cancelled.
            File.WriteAllText(TestEnv.DbPath, "not a database");
            var failed = new CancellationTokenSource();
            Assert.Null(Scheduler.RunSchedulesAsync(failed).Result);
            Assert.True(failed.IsCancellationRequested);
        }

        [Fact]
        public void AlertsAndXeroxFaultsReachTheServerAndAnUnreachableDeviceGivesAnErrorAlert()
        {
            Discover("127.0.0.2-127.0.0.3");
            SetMonitored(Hp, Xerox);
            TestEnv.Sql("INSERT INTO devices (macAddress, ipAddress, deviceTypesId, status, dateInsert, isPrinter) SELECT '00-1A-2B-3C-4D-09', '127.0.0.9', deviceTypesId, 5, dateInsert, 1 FROM devices WHERE macAddress = @p0", Hp);

            new Alerts().DoAlertsAsync(CancellationToken.None).Wait();

            // The alerts are sent by the time the run returns.
            var alerts = Sent("alertReport").Single()["alerts"];
            string Alert(string mac, string code) => (string)alerts.FirstOrDefault(a => (string)a["macAddress"] == mac && (string)a["alertCode"] == code)?["alertDescription"];
            Assert.Equal("Black Cartridge Low", Alert(Hp, "1101"));
            Assert.Equal("Tray 2 Empty", Alert(Hp, "808"));
            Assert.Equal("FUSER Near End of Life 010-420", Alert(Xerox, "1001"));
            // SOAP faults: a known code gets its text, an unknown one its code, one already in an SNMP alert is left out.
            Assert.NotNull(Alert(Xerox, "093-400"));
            Assert.Equal("099-999", Alert(Xerox, "099-999"));
            Assert.Null(Alert(Xerox, "010-420"));
            Assert.Equal("SNMP időtúllépés (1)", Alert("00-1A-2B-3C-4D-09", "to1"));
        }
    }
}
