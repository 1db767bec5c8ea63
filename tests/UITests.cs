/*
 * Starts the tray program once in this process, hosts the pipe servers its clients connect to, and
 * then works its windows from the test thread. OnUi sends each step to the thread that created
 * devListForm through Invoke, because WinForms controls may only be touched on that thread. Box
 * catches the message box an action opens, reads its text and closes it. The tests share Program's
 * static fields, the two static pipe servers and the shared settings file. Tray leaves the UI
 * running for the next test, and each test arranges only the state it checks.
 */
extern alias updater;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BravilorCommonMethods;
using Clifton.Core.Pipes;
using MelleVan;
using MelleVan.Properties;
using Newtonsoft.Json;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using UpdaterPipeServer = updater::SylaRenUpdaterService.PipeServer;

namespace Tests
{
    /// <summary>
    /// The tray program (Program.RunUI on its own thread, as SylaRen.exe runs it) with the
    /// updater's and the service's own pipe servers in this process; its windows opened from the tray
    /// menu and driven by their controls. Needs an X display (xvfb-run) and the stand-ins.
    /// The tray test ends the tray program; a later start in this process still carries the first one's
    /// handlers of the static pipe events, so the tests run in the order of their names and that one runs last.
    /// </summary>
    [TestCaseOrderer("Tests.UITests+ByName", "Tests")]
    public class UITests
    {
        /// <summary>
        /// Sorts the test cases by method name. Tray_ sorts after DevList_, IpRangeForm_ and
        /// ProxyForm_, so the test that shuts the UI down runs last.
        /// </summary>
        public class ByName : ITestCaseOrderer
        {
            public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
                testCases.OrderBy(t => t.TestMethod.Method.Name);
        }

        /// <summary>
        /// These are static, so one server per pipe name lives for the whole test run. Tray waits
        /// until the tray program's clients are connected to them.
        /// </summary>
        static readonly UpdaterPipeServer updater = new UpdaterPipeServer("SylaRenUpdaterPipeUIBelbenor");
        static readonly PipeServer service = new PipeServer("SylaRenServicePipeBelbenor");
        /// <summary>
        /// The thread running Program.RunUI. Tray checks IsAlive to decide whether to start the UI
        /// or reuse it.
        /// </summary>
        static Thread ui;

        /// <summary>
        /// Invoke blocks until f has run on the UI thread and returns its result. It needs
        /// Program.devListForm, so Tray must have run first.
        /// </summary>
        static T OnUi<T>(Func<T> f) => (T)Program.devListForm.Invoke(f);
        static void OnUi(Action a) => Program.devListForm.Invoke(a);
        /// <summary>
        /// Find searches nested controls too. Single throws when no control or more than one
        /// control has the name, so a renamed control fails the test here.
        /// </summary>
        static T C<T>(Control f, string name) where T : Control => (T)f.Controls.Find(name, true).Single();
        static void Click(Control f, string name) => C<Button>(f, name).PerformClick();
        /// <summary>
        /// SpinUntil polls done and returns false when the time runs out, which fails the
        /// assertion. The default wait is 30 seconds.
        /// </summary>
        static void Until(Func<bool> done, int seconds = 30) => Assert.True(SpinWait.SpinUntil(done, seconds * 1000));

        /// <summary>
        /// Wait blocks until the send task finishes.
        /// </summary>
        static void ToUpdater(string message) => updater.SendMessage(message).Wait();

        /// <summary>
        /// Starts the tray program once and waits until both of its pipe clients are connected: the updater's
        /// shows the window, the service's raises LocalDbChangedEvent with itself as sender.
        /// </summary>
        static DevListForm Tray()
        {
            // This is set on every call, before the early return, so a reused UI still sends
            // through this class's service server.
            Program.PipeServerOfService = service;
            if (ui != null && ui.IsAlive)
                return Program.devListForm;
            // Cleared so that the wait below sees the icon created by this start, not the one left
            // by an earlier start.
            Program.notifyIcon1 = null;
            // A background thread, so a UI that is still running does not keep the test process
            // alive.
            ui = new Thread(Program.RunUI) { IsBackground = true };
            ui.Start();
            Until(() => Program.notifyIcon1 != null);
            DevListForm form = Program.devListForm;
            // The updater's client may not be connected yet. The message is sent again on each
            // poll until the form becomes visible.
            Until(() => { ToUpdater("SecondInteractiveInstanceTryCreateAndShow"); return OnUi(() => form.Visible); });
            OnUi(() => form.Hide());
            // Reads the private program field to get the service pipe client. The handler below
            // matches the event's sender against it.
            var client = ((Program)typeof(DevListForm).GetField("program", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).mainservicePiperClient;
            bool connected = false;
            // Uses |= so that connected stays true once the event has come from the client; events
            // from other senders change nothing.
            EventHandler<string> seen = (s, d) => connected |= s == client;
            Program.LocalDbChangedEvent += seen;
            // Sends LocalDbSaved every 200 ms or so until the event arrives from the service
            // client, which shows that this client is connected.
            Until(() => { Program.PipeServerOfService.SendMessageAsync("{\"Task\":\"LocalDbSaved\",\"Data\":\"test\"}").Wait(); Thread.Sleep(200); return connected; });
            // The event is static, so the handler is removed before Tray returns.
            Program.LocalDbChangedEvent -= seen;
            return form;
        }

        /// <summary>Opens a window from the tray menu (item index) and returns it.</summary>
        static T FromMenu<T>(int item) where T : Form
        {
            // The tests use item 1 for IpRangeForm and item 2 for ProxySettingsForm.
            OnUi(() => Program.notifyIcon1.ContextMenuStrip.Items[item].PerformClick());
            // Last picks the newest open form of that type when an earlier one is still open.
            return OnUi(() => Application.OpenForms.OfType<T>().Last());
        }

        /// <summary>Does act on the UI thread and returns the text of the MessageBox it leads to, closing it.</summary>
        static string Box(Action act, int seconds = 60)
        {
            // The timer sets this on the UI thread, and the test thread polls it below.
            string text = null;
            // BeginInvoke returns at once, so the timeout below is set by the test thread rather
            // than by how long act runs.
            Program.devListForm.BeginInvoke(new Action(() =>
            {
                // The timer starts before act. A box that act opens modally keeps dispatching
                // messages, so the timer still ticks while it is open.
                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    // Matches by type name and only visible instances, which skips boxes that are
                    // already closing.
                    var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible);
                    if (box == null) return;
                    // Disposed at the first match, so one call reads only one box.
                    timer.Dispose();
                    // The box's text is read from its private msgbox_text field.
                    text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                    box.Close();
                };
                timer.Start();
                act();
            }));
            // Waits up to 60 seconds by default. Callers pass longer waits for actions that go to
            // the server.
            Until(() => text != null, seconds);
            return text;
        }

        [Fact]
        public void Tray_MuteableNotificationOnceIn3Hours_SecondStartShowsWindow_ShutdownEnds()
        {
            TestEnv.FreshDatabase();
            DevListForm form = Tray();
            int shown = 0;
            Program.notifyIcon1.BalloonTipShown += (s, e) => Interlocked.Increment(ref shown);
            // Cleared so that times recorded by earlier sends cannot hold back the first balloon
            // here.
            Program.ShownMutableNotifications.Clear();
            var muteable = new UIMessage { Message = "CONNEXP", Muteable = true };
            // The same muteable message is sent twice in a row.
            UIMessagesHelper.SendNotificationToUI(muteable, Program.PipeServerOfService).Wait();
            UIMessagesHelper.SendNotificationToUI(muteable, Program.PipeServerOfService).Wait();
            Until(() => shown > 0);
            // The extra 1.5 seconds gives a second balloon time to appear, so the count of one
            // shows that the repeat was held back.
            Thread.Sleep(1500);
            Assert.Equal(1, shown);
            // Backdates CONNEXP to 3 hours and 1 second ago, just past the 3-hour window. The next
            // send then shows a balloon again and shown reaches 2.
            Program.ShownMutableNotifications["CONNEXP"] = DateTime.Now.AddHours(-3).AddSeconds(-1);
            UIMessagesHelper.SendNotificationToUI(muteable, Program.PipeServerOfService).Wait();
            Until(() => shown == 2);

            // A second SylaRen.exe asks the updater, which tells this one to show its window.
            var second = Process.Start(new ProcessStartInfo("mono", Path.Combine(TestEnv.Bin, "SylaRen.exe")) { UseShellExecute = false });
            // The second instance should exit on its own within 30 seconds.
            Assert.True(second.WaitForExit(30000));
            Until(() => OnUi(() => form.Visible));

            ToUpdater("ShutdownSylaRen");
            // Join returns once RunUI has ended. The UI cannot be restarted in this process after
            // this, which is why this test runs last.
            Assert.True(ui.Join(30000));
        }

        [Fact]
        public void DevList_AddToggleDelete_AnswersShown_ListFollowsLocalDb()
        {
            TestEnv.FreshDatabase();
            // Adding and toggling a device go to the server configured here.
            TestEnv.UseServerStandIn();
            DevListForm form = Tray();
            // Tray leaves the form hidden.
            OnUi(() => form.Show());
            var grid = OnUi(() => C<DataGridView>(form, "devGrid"));
            // Turns each grid row into its cell values joined with |, as the assertion below
            // compares them.
            Func<string[]> rows = () => OnUi(() => grid.Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToArray());
            Assert.Empty(rows());

            // Clicking with the IP box empty gives this message.
            Assert.Equal("Adja meg az eszköz IP címét!", Box(() => Click(form, "addDeviceButton")));
            OnUi(() => C<TextBox>(form, "addIpTextBox").Text = "127.0.0.2");
            // Allows this box up to 180 seconds.
            Assert.Equal("OK", Box(() => Click(form, "addDeviceButton"), 180));
            Until(() => rows().Length == 1);
            Assert.Equal("HP LaserJet Pro M404dn|127.0.0.2|00:1A:2B:3C:4D:02|PHBQB12345|False|Nincs licenc", rows()[0]);

            // The stand-in server refuses monitoring; the refusal is the answer shown.
            Assert.Equal("A szerver nem adott licencet az eszköz figyeléséhez.", Box(() => Click(form, "toggleButton")));
            // Delete answers OK. The row then disappears, and the database is checked directly.
            Assert.Equal("OK", Box(() => Click(form, "deleteButton")));
            Until(() => rows().Length == 0);
            Assert.Equal(0L, TestEnv.Sql("SELECT COUNT(*) FROM devices WHERE isPrinter = 1"));
        }

        [Fact]
        public void IpRangeForm_SavesAddressAndRange_NewFormReadsThem_BothEmptyRefused()
        {
            Tray();
            // Menu item 1 opens the IP range window.
            var f = FromMenu<IpRangeForm>(1);
            // Cleared so the window saves only the entries this test adds.
            OnUi(() => C<ListView>(f, "IpListView").Items.Clear());
            // Adding with both fields empty is refused with this message.
            Assert.Equal("Legalább az egyik mezőt ki kell tölteni!", Box(() => Click(f, "addIpButton")));
            // All steps run in one Invoke, so they keep their order on the UI thread.
            OnUi(() =>
            {
                C<IPAddressControlLib.IPAddressControl>(f, "ipRangeStartControl").Text = "127.0.0.5";
                Click(f, "addIpButton");
                C<IPAddressControlLib.IPAddressControl>(f, "ipRangeStartControl").Text = "127.0.1.1";
                C<IPAddressControlLib.IPAddressControl>(f, "ipRangeEndControl").Text = "127.0.1.9";
                Click(f, "addIpButton");
                Click(f, "IpRangeOkButton");
            });
            // Reload reads the file that the OK button saved.
            Squirrel.Default.Reload();
            // Each entry ends with a semicolon, and a range is written as start-end.
            Assert.Equal("127.0.0.5;127.0.1.1-127.0.1.9;", Squirrel.Default.ipRange);

            // A new window reads the saved value. Each item's sub-items are joined with -, so a
            // range reads as start-end.
            var g = FromMenu<IpRangeForm>(1);
            Assert.Equal(new[] { "127.0.0.5", "127.0.1.1-127.0.1.9" }, OnUi(() => C<ListView>(g, "IpListView").Items.Cast<ListViewItem>()
                .Select(i => string.Join("-", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray()));
            OnUi(() => g.Close());
        }

        [Fact]
        public void ProxyForm_CustomProxySavedEncrypted_NewFormReadsIt_TestAnswerShown()
        {
            // Sets the server URL that the connection test asks.
            TestEnv.UseServerStandIn();
            Tray();
            try
            {
                var f = FromMenu<ProxySettingsForm>(2);
                OnUi(() =>
                {
                    C<RadioButton>(f, "customProxyRadio").Checked = true;
                    C<TextBox>(f, "proxyAddressTextBox").Text = "http://127.0.0.1:9";
                    C<TextBox>(f, "proxyUserTextBox").Text = "proxyuser";
                    C<TextBox>(f, "proxyPasswordTextbox").Text = "titok";
                });
                // The server stand-in is on loopback, which a proxy never serves, so the test gets through.
                string TestAnswer(ProxySettingsForm form)
                {
                    // OnLinkClicked is protected, so it is called by reflection with the first
                    // link, as a click would be. The box gets 150 seconds.
                    var link = OnUi(() => C<LinkLabel>(form, "linkLabel1"));
                    return Box(() => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) }), 150);
                }
                Assert.Equal("A hálózati kapcsolat rendben, a szerver elérhető!", TestAnswer(f));
                OnUi(() => f.Close());

                Squirrel.Default.Reload();
                // Mode 2 is the custom proxy this test chose.
                Assert.Equal(2, Squirrel.Default.ProxyMode);
                // The password is not stored as typed, and the settings key decrypts it back to
                // the value typed.
                Assert.NotEqual("titok", Squirrel.Default.Proxy2Password);
                Assert.Equal("titok", Crypto.DecryptStringAES(Squirrel.Default.Proxy2Password, "SETTINGS_KEY_PLACEHOLDER"));
                var g = FromMenu<ProxySettingsForm>(2);
                Assert.Equal("True|http://127.0.0.1:9|proxyuser|titok", OnUi(() => string.Join("|", C<RadioButton>(g, "customProxyRadio").Checked,
                    C<TextBox>(g, "proxyAddressTextBox").Text, C<TextBox>(g, "proxyUserTextBox").Text, C<TextBox>(g, "proxyPasswordTextbox").Text)));
                OnUi(() => g.Close());

                // A service that answers the test with an error: its text is the only box shown.
                var h = FromMenu<ProxySettingsForm>(2);
                // The window's Program is read from its private field so that its service client
                // can be swapped out.
                var program = (Program)typeof(ProxySettingsForm).GetField("program", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h);
                PipeClient realService = program.mainservicePiperClient;
                // The pipe starts reading strings as soon as a client connects.
                var refusing = new ServerPipe("UITestsRefusingService", p => { var _ = p.StartStringReaderAsync(); });
                bool connected = false;
                refusing.Connected += (s, e) => connected = true;
                // Each JSON message gets a reply that echoes its Task, with Result error and this
                // error text as Data. Lines without { get no reply.
                refusing.DataReceived += (s, e) => { if (e.String.Contains("{")) refusing.WriteString(JsonConvert.SerializeObject(
                    new PiperMessage { Task = JsonConvert.DeserializeObject<PiperMessage>(e.String).Task, Result = "error", Data = "Hiba történt!" })); };
                refusing.BeginWaitForConnection();
                // The window's test request now goes to the refusing pipe instead of the real
                // service.
                program.mainservicePiperClient = new PipeClient("UITestsRefusingService");
                try
                {
                    Until(() => connected);
                    Assert.Equal("Hiba történt!", TestAnswer(h));
                    // After 1.5 seconds no other message box may still be showing.
                    Thread.Sleep(1500);
                    Assert.False(OnUi(() => Application.OpenForms.Cast<Form>().Any(m => m.GetType().Name == "MessageBoxForm" && m.Visible)));
                }
                finally
                {
                    // Restored in finally so that later steps and tests use the real service
                    // client.
                    program.mainservicePiperClient = realService;
                    OnUi(() => h.Close());
                }
            }
            finally
            {
                // Puts the proxy back to mode 1 with empty values and saves, because every test
                // reads the same settings file.
                Squirrel.Default.ProxyMode = 1;
                Squirrel.Default.Proxy2Address = Squirrel.Default.Proxy2Username = Squirrel.Default.Proxy2Password = "";
                Squirrel.Default.Save();
            }
        }
    }
}
