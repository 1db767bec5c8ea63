/*
 * Windows service that hosts three named-pipe servers, a background loop that reloads settings and
 * runs the update check, and a keep-alive task that restarts the main service every 30 minutes.
 * OnStart creates the pipes before starting the loop, because the checker sends messages through
 * them. It then reports Running and, after 2 seconds, sends "InstallReady" on the setup-helper
 * pipe. The update checker receives this instance so it can cancel the keep-alive around an
 * install and recreate it afterwards. OnStop cancels both token sources.
 */
using Easy.Logger.Interfaces;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace SylaRenUpdaterService
{
    //https://stackoverflow.com/questions/3798808/running-wpf-project-as-a-windows-service
    public class SylaRenUpdateService : ServiceBase
    {
        /// <summary>
        /// Reports state straight to the Service Control Manager through the ServiceHandle supplied
        /// by ServiceBase.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);
        
        /// <summary>
        /// Values match the Win32 SERVICE_STATUS dwCurrentState constants.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }

        /// <summary>
        /// Created in the constructor, so OnStop can cancel the update loop that OnStart started on
        /// the same instance.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Replaced on every call to CreateKeepAliveMainServiceTask.
        /// </summary>
        private CancellationTokenSource KeepAliveCts;

        // Get an instance of via the ILogService interface
        private IEasyLogger logger;
        private PipeServer ps;

        private PipeServer psUI;// To communicate with SylaRen UI
         
        private PipeServer shPs;// To communicate with SylaRenSetupHelper controlled from this MainService

        private IContainer components;

        private ILogService logService = Easy.Logger.Log4NetService.Instance;
        private bool previousOfflineModeSetting = MelleVan.Properties.Squirrel.Default.OfflineMode;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="args"></param>
        public SylaRenUpdateService(string[] args)
        {
            InitializeComponent();

            logger = logService.GetLogger("Service");

            cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Sequential layout keeps the fields in the same order as the native SERVICE_STATUS
        /// structure they are marshalled to.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        protected override void OnStart(string[] args)
        {
            // Only dwCurrentState is set later; every other field stays zero.
            ServiceStatus serviceStatus = new ServiceStatus();

            shPs = new PipeServer("SylaRenSetupHelperPipeBelbenor");
            ps = new PipeServer("SylaRenUpdaterPipeBelbenor");
            psUI = new PipeServer("SylaRenUpdaterPipeUIBelbenor");
            UpdateChecker updateChecker = new UpdateChecker();


            Task.Run(async () =>
            {
                    // These counters are local to the loop task, so each OnStart begins with a
                    // clean backoff state.
                    int BadWhatsupResponseCount = 0;
                    // Delay is whatsUpFrequency × 5 × multiplier seconds. For example, a frequency
                    // of 12 gives 60 s normally and 3840 s at the cap of 64. A byte is enough
                    // because the value never exceeds 64.
                    byte WhatsupDelayMultiplier = 1;

                    bool PreviousOfflineMode= MelleVan.Properties.Squirrel.Default.OfflineMode;

                    // Checker loop
                    while (!cts.IsCancellationRequested)
                    {
                        // Notice: 1 - the Default update delay is: whatsUpFrequency * 5 (sec),
                        //         2 - the Updater Delay Multiplier is used when the server/internet connection is lost.
                        //         3 - to stop the updates, increase the: whatsUpFrequency
                        await Task.Delay(TimeSpan.FromSeconds(MelleVan.Properties.Squirrel.Default.whatsUpFrequency * 5 * WhatsupDelayMultiplier));

                    try
                    {
                        // * Read the config file fresh all restart the app :(
                        MelleVan.Properties.Squirrel.Default.Reset(); // Reset > Default config!
                        // Reset followed by Reload re-reads the user settings each iteration, so
                        // edits to the config file take effect without restarting the service.
                        MelleVan.Properties.Squirrel.Default.Reload(); // -> Read Custom config file by user

                        // If offline setting was changed
                        if (PreviousOfflineMode != MelleVan.Properties.Squirrel.Default.OfflineMode)
                        {
                            // set the previous state manually bcs the main class cannot notice this bcs of the LogFactory Singlethon pattern and the config implementation
                            PreviousOfflineMode = MelleVan.Properties.Squirrel.Default.OfflineMode;
                            // Any change of the offline setting drops back to the base delay and
                            // switches logging to the matching config file.
                            WhatsupDelayMultiplier = 1;
                            Program.UpdateLogfileSourceBasedOnOfflineMode();
                        }

                        // (Maybe not cosed by server BUT response ok , but the framework version is wrong high alert )
                        // ClientUpdate returns null if no server reached or not ok
                        if (MelleVan.Properties.Squirrel.Default.OfflineMode == true)
                        {
                            // In offline mode no server call is made and the delay jumps straight
                            // to the cap.
                            WhatsupDelayMultiplier = 64;
                            logger.Warn("Offline mode was turned on. Increased update timer delay to: " + (MelleVan.Properties.Squirrel.Default.whatsUpFrequency * 5 * WhatsupDelayMultiplier) + " sec");
                        }
                        else
                        {
                            // Returns the server's result string, or null when no response was
                            // obtained. A result containing "license" or "authentication", in any
                            // case, counts as an authentication failure.
                            var resultString = await updateChecker.DoCheckAndUpdateAsync(logger, psUI, shPs,this);
                            if ((resultString!=null && resultString.ToLower().Contains("license")) || (resultString != null && resultString.ToLower().Contains("authentication")))
                            {// containing license o authentication
                                BadWhatsupResponseCount++;
                                logger.Trace("ClientUpdate auth problem. BadWaCnt: " + BadWhatsupResponseCount + " WaDlyMultiplier: " + WhatsupDelayMultiplier);
                                // Backoff starts only after more than 5 consecutive failures. The
                                // 6th to 11th failures double the multiplier to 2, 4, 8, 16, 32
                                // and then 64, where it stays. Any other result, including null,
                                // resets both values.
                                if (BadWhatsupResponseCount > 5 && WhatsupDelayMultiplier < 64)
                                {
                                    WhatsupDelayMultiplier *= 2; // Increase delay, decrease the server load. > x2*whatsInteravalSec
                                    logger.Info("Bad authentication. Increasing clientUpdateDelayMultiplier to: " + WhatsupDelayMultiplier);
                                }
                            }
                            else if (BadWhatsupResponseCount > 0) { logger.Info("Authentication is good again, restoring updaterFrequency"); BadWhatsupResponseCount = 0; WhatsupDelayMultiplier = 1; }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught per iteration, so the loop continues and the next
                        // attempt still waits for the full delay.
                        logger.Error("Exception in the update checker loop: " + ex);
                    }
                }
            });

            // The returned task is not awaited; the keep-alive runs in the background.
            CreateKeepAliveMainServiceTask();


            // Update the service state to Running.  
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            // Reports Running directly with the status struct built above.
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            logger.Info("SylaRen Updater Service STARTED!");
        
            // Blocks OnStart for 2 seconds plus the send. SendMessage writes only to pipes whose
            // client has already connected, so a helper that connects later does not get this
            // message.
            Task.Delay(2000).Wait();
            shPs.SendMessage("InstallReady").Wait();
        }
        /// <summary>
        /// Called by the update checker before it stops the main service for an install, so the
        /// keep-alive does not start it again mid-install.
        /// </summary>
        public void CancelMainServiceKeepAliveLoop()
        {
            KeepAliveCts.Cancel();
        }


        /// <summary>
        /// Each call creates a new token source and overwrites the field.
        /// CancelMainServiceKeepAliveLoop and OnStop therefore cancel only the most recent task.
        /// </summary>
        public Task CreateKeepAliveMainServiceTask()
        {
            KeepAliveCts = new CancellationTokenSource();

            return MelleVan.PeriodicTask.Run(async () =>
            {
                // Uses a 60-second start timeout. "Already running!" sends no notification; only
                // "OK" and "Exception" produce one.
                var result_StartSylaRenService = ServiceManager.StartServiceIfStopped("SylaRenService", 60 * 1000);
                if (result_StartSylaRenService == "OK")
                {
                    await MelleVan.BravilorAPIShared.notificationFromControllerAsync("SylaRenService was not running. The Helper Service started it.");

                }
                else if (result_StartSylaRenService == "Exception")
                {
                    await MelleVan.BravilorAPIShared.notificationFromControllerAsync("SylaRenService was not running. The Helper Service tried to start it. But there was an exception. Check the logs.");

                }
            }, TimeSpan.FromMinutes(30), KeepAliveCts.Token, false);
        }
        /// <summary>
        /// Only the loop and the keep-alive are cancelled here; the pipe servers are left as they
        /// are.
        /// </summary>
        protected override void OnStop()
        {
            cts.Cancel();
            KeepAliveCts.Cancel();

            // Update the service state to Stopped.  
            ServiceStatus serviceStatus = new ServiceStatus
            {
                dwCurrentState = ServiceState.SERVICE_STOPPED
            };
            SetServiceStatus(ServiceHandle, ref serviceStatus);
            logger.Info("SylaRen Updater Service STOPPED!");
        }

        /// <summary>
        /// Console harness: runs OnStart synchronously, waits for Enter because ReadLine needs a
        /// full line, then runs OnStop and waits again.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            this.OnStart(args);
          
            Console.WriteLine("Press any key to exit...");
            Console.ReadLine();
           
            this.OnStop();
            Console.WriteLine("Press any key to exit...");
            Console.ReadLine();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called first in the constructor, before the logger is obtained.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SylaRenUpdateService";
        }
    }
}
