/*
 * Runs the tray program. It first takes a single-instance file lock; if another process holds it,
 * it sends "SecondInteractiveInstanceTry" on the updater pipe and returns. The first instance
 * creates the service pipe client, the device list form (forcing its handle), the tray icon with
 * its menu, and the updater pipe client with handlers for its show and shutdown events. It then
 * runs the message loop with no main form until Application.Exit. After the loop it unsubscribes,
 * disposes the icon and the form, and releases the lock.
 */
using Easy.Logger.Interfaces;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace MelleVan
{
    /// <summary>
    /// The tray program (SylaRen.exe without arguments).
    /// </summary>
    public partial class Program
    {
        public static NotifyIcon notifyIcon1;
        /// <summary>
        /// Muteable notification keys and the time each was last shown. PipeClient fills it.
        /// </summary>
        public static Dictionary<string, DateTime> ShownMutableNotifications = new Dictionary<string, DateTime>();
        /// <summary>
        /// Raised when the service sends LocalDbSaved; the device list reloads on it.
        /// </summary>
        public static event EventHandler<string> LocalDbChangedEvent;
        /// <summary>
        /// Created once and reused by every "show" path. Its handle is also the UI thread's target
        /// for BeginInvoke.
        /// </summary>
        internal static DevListForm devListForm;

        public PipeClient mainservicePiperClient;

        public static void CallLocalDbChangedEvent(object sender, string data)
        {
            // The null-conditional call makes raising with no subscribers a no-op. Handlers run on
            // the caller's thread, which is why the form marshals its reload.
            LocalDbChangedEvent?.Invoke(sender, data);
        }

        internal static void RunUI()
        {
            Easy.Logger.Log4NetService.Instance.Configure(new FileInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\log4net4UI.config"));
            IEasyLogger logger = Easy.Logger.Log4NetService.Instance.GetLogger("UI");

            // One instance only. A named Mutex is not shared between processes under Mono, a file lock is.
            using (FileStream uiLock = new FileStream(Path.Combine(Path.GetTempPath(), "SylaRenUIBelbenor.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                try
                {
                    // Locks the file's first byte. FileShare.ReadWrite lets a second process open
                    // the file, but its Lock throws IOException while this process holds the lock.
                    uiLock.Lock(0, 1);
                }
                catch (IOException)
                {
                    logger.Info("SylaRen UI already runs. Asking the updater to show it.");
                    PipeClient secondTry = new PipeClient("SylaRenUpdaterPipeUIBelbenor");
                    // The client connects in the background, so the send is tried for 10 seconds.
                    for (int i = 0; i < 20; i++)
                    {
                        try
                        {
                            // Wait rethrows a failed send, and the catch turns it into a 500 ms
                            // retry. 20 tries give about 10 seconds, after which the method
                            // returns even if nothing was sent.
                            secondTry.SendMessage("SecondInteractiveInstanceTry").Wait();
                            break;
                        }
                        catch (Exception)
                        {
                            Thread.Sleep(500);
                        }
                    }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Program program = new Program();
                // The only connection to the service; DevListForm and the proxy settings form send
                // their requests through it.
                program.mainservicePiperClient = new PipeClient("SylaRenServicePipeBelbenor");

                devListForm = new DevListForm(program);
                // The handle lets the pipe threads hand their work to this thread.
                IntPtr handle = devListForm.Handle;

                ContextMenuStrip menu = new ContextMenuStrip();
                // The device list is shared and reused, while the IP range and proxy settings
                // entries open a new form on every click.
                menu.Items.Add("Eszközök", null, (s, e) => ShowDevList());
                menu.Items.Add("IP tartományok", null, (s, e) => new IpRangeForm().Show());
                menu.Items.Add("Proxy beállítások", null, (s, e) => new ProxySettingsForm(logger, program).Show());
                menu.Items.Add("Kilépés", null, (s, e) => Application.Exit());

                notifyIcon1 = new NotifyIcon();
                notifyIcon1.Icon = devListForm.Icon;
                notifyIcon1.Text = "SylaRen Windows Kliens";
                notifyIcon1.ContextMenuStrip = menu;
                notifyIcon1.DoubleClick += (s, e) => ShowDevList();
                notifyIcon1.Visible = true;

                // Updater messages arrive on pipe threads, so the work is queued to the UI thread
                // through the form, whose handle already exists.
                EventHandler createAndShow = (s, e) => devListForm.BeginInvoke(new Action(ShowDevList));
                EventHandler shutdown = (s, e) =>
                {
                    logger.Info("Shutdown asked by the updater.");
                    devListForm.BeginInvoke(new Action(Application.Exit));
                };
                PipeClient.CreateAndShowReceived += createAndShow;
                PipeClient.ShutdownReceivedEvent += shutdown;
                // Created after the handlers are attached, so a message from the updater cannot
                // arrive before they are subscribed.
                PipeClient updaterPiperClient = new PipeClient("SylaRenUpdaterPipeUIBelbenor");

                logger.Info("SylaRen UI started.");
                // With no main form, closing or hiding windows does not end the loop; only
                // Application.Exit does.
                Application.Run();

                PipeClient.CreateAndShowReceived -= createAndShow;
                PipeClient.ShutdownReceivedEvent -= shutdown;
                notifyIcon1.Dispose();
                devListForm.Dispose();
                // Released before the using block disposes the stream, so a new instance can take
                // the lock.
                uiLock.Unlock(0, 1);
                logger.Info("SylaRen UI stopped.");
            }
        }

        static void ShowDevList()
        {
            devListForm.Show();
            devListForm.Activate();
        }
    }
}
