/*
 * Tests the updater against a local HTTP server and in-process pipes. Its checks run through
 * UpdateChecker, and a ClientPipe collects what the updater's pipe server sends to the UI.
 * StartServer starts a separate server process on a free port, with a data file edited to offer a
 * chosen update. Other tests cover log rolling, the shared user.config, proxy credentials and
 * failed requests. Squirrel and the updater's USettings read the same file, so a test saves
 * through one and reloads the other. The constructor points both at TestEnv.ServerUrl, and Dispose
 * puts the URL and proxy values back.
 */
extern alias updater;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Clifton.Core.Pipes;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json.Linq;
using Xunit;
using U = updater::SylaRenUpdaterService;
using USettings = updater::MelleVan.Properties.Squirrel;

namespace Tests
{
    /// <summary>The updater's check loop and pipes, and the shared client code they rest on (settings file, proxy credentials, failed requests).</summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The installer that a check downloads lands at this path.
        /// </summary>
        static readonly string Installer = TestEnv.Shared + "/SylaRenSetup.msi", UserConfig = TestEnv.Shared + "/user.config";
        /// <summary>
        /// The folder holding the server's data and the installer file that the download is
        /// compared with.
        /// </summary>
        static readonly string ServerDir = Path.GetFullPath(Path.Combine(TestEnv.Bin, "../../../../stubs/Server"));
        readonly Easy.Logger.Interfaces.IEasyLogger logger = Easy.Logger.Log4NetService.Instance.GetLogger("UpdaterTests");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own pipe name.
        /// </summary>
        readonly string pipe = "UpdaterTestsPipe" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Created when the instance is built and deleted in Dispose.
        /// </summary>
        readonly string tmp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "updatertests-" + Guid.NewGuid().ToString("N"))).FullName;

        public UpdaterTests()
        {
            // The updater's settings are reloaded after this save so that they see the same URL.
            TestEnv.UseServerStandIn();
            USettings.Default.Reload();
            // Removed so that a test only sees an installer it downloaded itself.
            File.Delete(Installer);
        }

        public void Dispose()
        {
            (Squirrel.Default.wsdl_url, Squirrel.Default.ProxyMode, Squirrel.Default.Proxy2Address, Squirrel.Default.Proxy2Username, Squirrel.Default.Proxy2Password) = (TestEnv.ServerUrl, 1, "", "", "");
            // Saves the values the tuple above resets: the default URL, proxy mode 1 and empty
            // proxy fields.
            Squirrel.Default.Save();
            USettings.Default.wsdl_url = TestEnv.ServerUrl;
            File.Delete(Installer);
            Directory.Delete(tmp, true);
            // Deletes the files in the temp folder named CoreFxPipe_ plus this test's pipe name,
            // which the pipes leave behind.
            foreach (string socket in Directory.GetFiles(Path.GetTempPath(), "CoreFxPipe_" + pipe + "*"))
                File.Delete(socket);
        }

        /// <summary>A UI-side pipe client (the Clifton stand-in, as the UI uses it) collecting what it receives.</summary>
        static BlockingCollection<string> Connect(string pipeName, out ClientPipe client)
        {
            // A BlockingCollection, so tests can wait for a message with TryTake and a timeout.
            var received = new BlockingCollection<string>();
            // The client starts reading strings once it connects; the read task is not awaited.
            client = new ClientPipe(".", pipeName, p => { var _ = p.StartStringReaderAsync(); });
            client.DataReceived += (s, e) => received.Add(e.String);
            client.Connect();
            return received;
        }

        /// <summary>
        /// UpdateChecker.DoCheckAndUpdateAsync as the updater's loop runs it, with a service whose keep-alive loop runs
        /// (reached by reflection: the service class derives from ServiceBase, which this project does not reference).
        /// </summary>
        Task<string> CheckAndUpdate(U.PipeServer ui)
        {
            Type serviceType = typeof(U.UpdateChecker).Assembly.GetType("SylaRenUpdaterService.SylaRenUpdateService");
            object service = Activator.CreateInstance(serviceType, new object[] { null });
            serviceType.GetMethod("CreateKeepAliveMainServiceTask").Invoke(service, null);
            // The check is reached by reflection. The same UI pipe server is passed for both of
            // its pipe parameters, and the task is returned unawaited.
            return (Task<string>)typeof(U.UpdateChecker).GetMethod("DoCheckAndUpdateAsync").Invoke(new U.UpdateChecker(), new[] { logger, ui, ui, service });
        }

        [Fact]
        public async Task NewerVersionOfferedIsDownloadedAndTheUIIsToldToShutDown()
        {
            var ui = new U.PipeServer(pipe);
            // The client connects before the check runs, so the shutdown message has a receiver.
            var received = Connect(pipe, out _);

            Assert.Equal("OK", await CheckAndUpdate(ui));

            // The downloaded installer must match the server's file byte for byte.
            Assert.Equal(File.ReadAllBytes(ServerDir + "/SylaRenSetup.msi"), File.ReadAllBytes(Installer));
            Assert.True(received.TryTake(out string message, 5000));
            Assert.Equal("ShutdownSylaRen", message);
        }

        /// <summary>A second server stand-in whose data file answers updateClient with these values; it logs to its data file + ".log".</summary>
        Process StartServer(bool update, string version, out string url)
        {
            // Starts from the default data file and sets only the update flag and the version
            // offered.
            var data = JObject.Parse(File.ReadAllText(ServerDir + "/serverdata.json"));
            (data["update"]["update"], data["update"]["version"]) = (update, version);
            string dataFile = tmp + "/serverdata.json";
            File.WriteAllText(dataFile, data.ToString());
            // The server's exe is found by swapping the SetupMerge folder for stubs/Server in the
            // same build output path.
            string exe = TestEnv.SetupMergeDir.Replace("/SetupMerge/", "/stubs/Server/") + "/ServerStandIn.exe";
            // Port 0 lets the system pick a free port. The listener stops again so that the server
            // process can bind to that port.
            var free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var server = Process.Start(new ProcessStartInfo("mono", $"{exe} {port} {dataFile} {dataFile}.log") { UseShellExecute = false });
            // Tries to connect every 200 ms, up to 50 times, which is 10 seconds, before returning
            // the URL.
            for (int i = 0; i < 50 && !Listening(port); i++) Thread.Sleep(200);
            url = $"http://127.0.0.1:{port}/service.json/";
            return server;
        }

        /// <summary>
        /// Covers updates turned off with a higher version, and updates on with a lower version.
        /// Each case must answer OK, leave no installer and send no message within 500 ms.
        /// </summary>
        [Theory]
        [InlineData(false, "99.0.0")]
        [InlineData(true, "0.9.0")]
        public async Task UpdateOffOrNotNewerDownloadsNothing(bool update, string version)
        {
            using (var server = StartServer(update, version, out string url))
            {
                try
                {
                    // Changed in memory only; Dispose puts the URL back.
                    USettings.Default.wsdl_url = url;
                    var ui = new U.PipeServer(pipe);
                    var received = Connect(pipe, out _);

                    Assert.Equal("OK", await CheckAndUpdate(ui));

                    Assert.False(File.Exists(Installer));
                    Assert.False(received.TryTake(out _, 500));
                }
                finally { server.Kill(); }
            }
        }

        [Fact]
        public void TheUpdaterLoopGoesOnAfterACheckThrows()
        {
            // The version offered is no version, so the check throws; the loop of the updater's OnStart asks again.
            using (var server = StartServer(true, "new", out string url))
            {
                // Saved here so the finally block can restore it.
                int frequency = Squirrel.Default.whatsUpFrequency;
                (Squirrel.Default.wsdl_url, Squirrel.Default.whatsUpFrequency) = (url, 1);
                Squirrel.Default.Save();
                // OnStart reads the updater's settings, so they are reloaded after the save.
                USettings.Default.Reload();
                var service = new U.SylaRenUpdateService(null);
                // There is no service control manager in the test process: SetServiceStatus is missing once the loop runs.
                void Call(string name, params object[] args)
                {
                    // OnStart and OnStop are not public and are reached by reflection. Only a
                    // DllNotFoundException inside them is swallowed; other failures still reach
                    // the test.
                    try { typeof(U.SylaRenUpdateService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args); }
                    catch (TargetInvocationException e) when (e.InnerException is DllNotFoundException) { }
                }
                try
                {
                    Call("OnStart", (object)new string[0]);
                    // Counts the updateClient requests in the server's log. The count is 0 while
                    // the log file does not yet exist.
                    int Checks() => File.Exists(tmp + "/serverdata.json.log") ? File.ReadAllLines(tmp + "/serverdata.json.log").Count(l => l.Contains("\"updateClient\"")) : 0;
                    // Polls every 500 ms for up to 30 seconds. A second logged check shows that
                    // the loop went on after the first check threw.
                    for (int i = 0; i < 60 && Checks() < 2; i++) Thread.Sleep(500);
                    Assert.True(Checks() >= 2);
                }
                finally
                {
                    // Runs after a failure too, stopping the loop before the server is killed and
                    // the saved frequency is restored.
                    Call("OnStop");
                    server.Kill();
                    Squirrel.Default.whatsUpFrequency = frequency;
                    Squirrel.Default.Save();
                    // Removes the socket files of the fixed pipe names that OnStart opened.
                    foreach (string name in new[] { "SylaRenSetupHelperPipeBelbenor", "SylaRenUpdaterPipeBelbenor", "SylaRenUpdaterPipeUIBelbenor" })
                        File.Delete(Path.GetTempPath() + "CoreFxPipe_" + name);
                }
            }
        }

        static bool Listening(int port)
        {
            // Returns true if a TCP connection opens, and false on SocketException.
            try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
        }

        [Fact]
        public async Task PipeServerRollsTheLogAndRelaysASecondInstanceTry()
        {
            string log = tmp + "/test.log";
            // The appender overwrites the file, keeps its name and keeps two backups. Its
            // message-only layout lets the file contents be compared exactly.
            var appender = new updater::MelleVan.CallableRollingFileAppender
            {
                File = log, AppendToFile = false, StaticLogFileName = true, MaxSizeRollBackups = 2,
                Layout = new log4net.Layout.PatternLayout("%message%newline")
            };
            appender.ActivateOptions();
            void Append(string text) => appender.DoAppend(new log4net.Core.LoggingEvent(new log4net.Core.LoggingEventData { Message = text, Level = log4net.Core.Level.Info, TimeStampUtc = DateTime.UtcNow }));
            // The server is not kept in a variable; it is used only through the two clients
            // connected to it.
            new U.PipeServer(pipe);
            var first = Connect(pipe, out ClientPipe sender);
            var second = Connect(pipe, out _);
            Append("before roll");

            // After LogRoll, waits up to 5 seconds for the appender's rollBeforeNextAppend flag to
            // turn on.
            await sender.WriteString("LogRoll");
            for (int i = 0; i < 50 && !appender.rollBeforeNextAppend; i++) Thread.Sleep(100);
            // The next append rolls the file: the old text moves to .1, and the new file holds
            // only this line.
            Append("after roll");
            appender.Close();
            Assert.Equal("after roll", File.ReadAllText(log).Trim());
            Assert.Equal("before roll", File.ReadAllText(log + ".1").Trim());

            // Sent by one client, it reaches both clients as the CreateAndShow message, including
            // the client that sent it.
            await sender.WriteString("SecondInteractiveInstanceTry");
            foreach (var client in new[] { first, second })
            {
                Assert.True(client.TryTake(out string message, 5000));
                Assert.Equal("SecondInteractiveInstanceTryCreateAndShow", message);
            }
        }

        [Fact]
        public void SettingsSavedByOneProgramAreReadByAnotherAndAMissingFileGivesDefaults()
        {
            // Reading this first makes the updater load its settings before the tray side saves.
            int before = USettings.Default.whatsUpFrequency; // the updater has its settings loaded
            Squirrel.Default.whatsUpFrequency = before + 7;
            Squirrel.Default.Save();
            try
            {
                // Reset followed by Reload discards the values in memory and reads the file again.
                USettings.Default.Reset(); // the updater loop's re-read
                USettings.Default.Reload();
                Assert.Equal(before + 7, USettings.Default.whatsUpFrequency);
                // The URL is the one the constructor saved.
                Assert.Equal(TestEnv.ServerUrl, USettings.Default.wsdl_url);

                // Moved aside and put back in finally, so later tests still find the file.
                File.Move(UserConfig, UserConfig + ".moved");
                try
                {
                    // A new instance with no file falls back to its defaults: 60 and the default
                    // service URL.
                    var missing = new Squirrel();
                    Assert.Equal(60, missing.whatsUpFrequency);
                    Assert.Equal("https://api.monitoring.example/service.json/", missing.wsdl_url);
                }
                finally { File.Move(UserConfig + ".moved", UserConfig); }
            }
            finally
            {
                Squirrel.Default.whatsUpFrequency = before;
                Squirrel.Default.Save();
            }
        }

        [Fact]
        public async Task ProxyCredentialsSavedByTheDialogAreUsedByRequests()
        {
            // Creating a Form replaces the current SynchronizationContext, so the old one is kept
            // and restored after the form is disposed.
            var context = SynchronizationContext.Current; // a new Form installs the WinForms one, which no message loop runs here
            using (var form = new ProxySettingsForm(logger, null))
            {
                // The window's controls are read from its private fields by reflection.
                T Field<T>(string name) => (T)typeof(ProxySettingsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Field<RadioButton>("customProxyRadio").Checked = true;
                Field<TextBox>("proxyAddressTextBox").Text = "http://127.0.0.1:8089";
                Field<TextBox>("proxyUserTextBox").Text = "proxy-user";
                Field<TextBox>("proxyPasswordTextbox").Text = "proxy-password";
                // The save handler is called directly with the three arguments its signature
                // takes.
                typeof(ProxySettingsForm).GetMethod("ProxySaveButton_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty, false });
            }
            SynchronizationContext.SetSynchronizationContext(context);
            // The username is not stored as typed.
            Assert.NotEqual("proxy-user", Squirrel.Default.Proxy2Username);

            // The request goes through the proxy on the server's own port, using the saved
            // credentials, and must succeed with no badresult.
            var answer = await BravilorAPIShared.sayRogerAsync("TestProxy");

            Assert.Null(answer.badresult);
            Assert.Equal("OK", answer.result);
        }

        [Fact]
        public async Task FailedRequestsSayWhy()
        {
            Squirrel.Default.wsdl_url = "http://127.0.0.1:1/service.json/"; // nothing listens there
            // Nothing listens on port 1, so the request fails with CONNEXP.
            Assert.Equal("CONNEXP", (await BravilorAPIShared.sayRogerAsync("1")).badresult);

            (Squirrel.Default.ProxyMode, Squirrel.Default.Proxy2Address, Squirrel.Default.Proxy2Username) = (2, "http://127.0.0.1:8089", "never-encrypted");
            // A proxy username stored as plain text, not in the form the dialog saves, gives
            // NOCRED2. Dispose puts the proxy settings back.
            Assert.Equal("NOCRED2", (await BravilorAPIShared.sayRogerAsync("1")).badresult);
        }
    }
}
