/*
 * Hosts the main service. On start it configures logging, runs the startup upkeep, opens the UI
 * pipe server, and starts separate background loops for discovery (unless disabled), report
 * scheduling, alerts and the whatsUp poll. Every loop except the scheduler runs on one
 * cancellation token source; the scheduler has its own inside Program. The serviceStatus fields
 * are updated around each run, so the running flags and next run times can be read elsewhere.
 * OnStop cancels both sources.
 */
using BravilorCommonMethods;
using Easy.Logger.Interfaces;
using MelleVan.Properties;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace MelleVan
{
    /// <summary>
    /// The main service (SylaRen.exe /service): discovery, report collection, alerts and the server's
    /// whatsUp tasks on their own loops, and the pipe the UI talks to.
    /// </summary>
    public class SylaRenService : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and cancelled in OnStop; the discovery, alerts and whatsUp loops all
        /// take its token.
        /// </summary>
        private CancellationTokenSource cts;
        private IEasyLogger logger;
        private ILogService logService = Easy.Logger.Log4NetService.Instance;
        /// <summary>
        /// Owns the scheduler's token source, so the same instance must both start and stop the
        /// scheduler.
        /// </summary>
        private Program program = new Program();
        private WhatsUpper whatsUpper;

        public SylaRenService()
        {
            this.ServiceName = "SylaRenService";
            logger = logService.GetLogger("Service");
        }

        protected override void OnStart(string[] args)
        {
            // Configured before StartupUpkeep, so the upkeep's messages are written under this
            // configuration.
            logService.Configure(new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "log4net4mainservice.config")));
            cts = new CancellationTokenSource();

            // Runs before any loop starts, so every loop sees the restored settings and the
            // cleaned device list.
            StartupUpkeep();

            // Kept in a static field so code elsewhere in the service can send to the UI through
            // it.
            Program.PipeServerOfService = new PipeServer("SylaRenServicePipeBelbenor");

            if (!Squirrel.Default.autoDiscoveryDisabled)
            {
                // discoveryFrequency is in hours; for example, 24 gives one run a day.
                var discoveryPeriod = TimeSpan.FromHours(Squirrel.Default.discoveryFrequency);
                PeriodicTask.Run(async () =>
                {
                    try
                    {
                        logger.Info("Scheduled discovery result: " + await new Discovery().DiscoverAsync());
                    }
                    catch (Exception ex)
                    {
                        // Only the failure path clears DiscoveryRunning here.
                        Program.serviceStatus.DiscoveryRunning = false;
                        logger.Error("Exception in scheduled discovery: " + ex);
                    }
                    // Set after every run, whether it succeeded or failed.
                    Program.serviceStatus.NextDiscoveryTime = DateTime.Now.Add(discoveryPeriod);
                }, discoveryPeriod, cts.Token, true);
            }

            program.StartScheduler();

            // AlertFrequency is in minutes. The first next-run time is set before the loop starts,
            // so it is valid before the first run.
            var alertsPeriod = TimeSpan.FromMinutes(Squirrel.Default.AlertFrequency);
            Program.serviceStatus.NextAlertsTime = DateTime.Now.Add(alertsPeriod);
            PeriodicTask.Run(async () =>
            {
                Program.serviceStatus.AlertsRunning = true;
                try
                {
                    // The service's token is passed in, so stopping the service cancels a run
                    // already in progress.
                    await new Alerts().DoAlertsAsync(cts.Token);
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in alerts: " + ex);
                }
                Program.serviceStatus.AlertsRunning = false;
                Program.serviceStatus.NextAlertsTime = DateTime.Now.Add(alertsPeriod);
            }, alertsPeriod, cts.Token);

            // Whatsup cancels its token source after too many bad database loads; that ends only this loop.
            var whatsUpCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
            whatsUpper = new WhatsUpper(program);
            // whatsUpFrequency is in seconds here, and the scheduler's default delay is 15 times
            // it. PollAsync receives the source itself so it can cancel it.
            PeriodicTask.Run(() => whatsUpper.PollAsync(whatsUpCts), TimeSpan.FromSeconds(Squirrel.Default.whatsUpFrequency), whatsUpCts.Token);

            logger.Info("SylaRen Service STARTED!");
        }

        /// <summary>
        /// user.config restored from its database backup when it cannot be read, duplicate devices
        /// removed, the device types' SNMP version written into the device status, then the good
        /// user.config saved as the new backup.
        /// </summary>
        internal void StartupUpkeep()
        {
            try
            {
                // True means the file was replaced, so the in-memory settings are reloaded from
                // it.
                if (UserConfigRestore.RestoreUserConfig())
                {
                    logger.Warn("user.config was unreadable, restored from the database backup.");
                    Squirrel.Default.Reload();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception while restoring user.config: " + ex);
            }
            // Duplicate removal runs before the SNMP version is written, so that step sees the
            // cleaned device list.
            logger.Info("Duplicate devices removed: " + DeviceManagement.RemoveDuplicateDevices());
            DeviceManagement.WriteDevTypeSnmpVersionToDeviceStatus();
            try
            {
                var userConfigPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Belbenor\\user.config";
                var userConfig = File.ReadAllText(userConfigPath);
                // The XML parse checks that the file is readable. If it throws, the catch skips
                // the save, so a broken file never replaces the last good backup.
                XDocument.Parse(userConfig);
                using (var ctx = new snmpLocalEntities())
                {
                    // One "userconfigbackup" row is kept: it is created the first time and
                    // overwritten on every later start.
                    var backup = ctx.settings.FirstOrDefault(s => s.field == "userconfigbackup");
                    if (backup == null)
                        ctx.settings.Add(backup = new setting { field = "userconfigbackup" });
                    backup.value = userConfig;
                    ctx.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                logger.Error("Exception while saving the user.config backup: " + ex);
            }
        }

        protected override void OnStop()
        {
            // Cancels the discovery, alerts and whatsUp loops; the scheduler is stopped on the
            // next line because it has its own token source.
            cts.Cancel();
            program.StopScheduler();
            logger.Info("SylaRen Service STOPPED!");
        }
    }
}
