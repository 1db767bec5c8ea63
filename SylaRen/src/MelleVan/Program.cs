using BravilorCommonMethods;
using Easy.Logger;
using MelleVan.Properties;
using System;
using System.Data.SQLite;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace MelleVan
{
    /// <summary>
    /// SylaRen.exe: "/service" runs the main service, no argument the tray UI (Program.UI.cs).
    /// </summary>
    public partial class Program
    {
        public static ServiceStatus serviceStatus = new ServiceStatus();
        public static PipeServer PipeServerOfService;
        /// <summary>
        /// Set while the reports table is uploaded or emptied; the scheduler waits for it before loading and saving.
        /// </summary>
        public static volatile bool DbLock;
        public static event EventHandler RollEvent = delegate { };

        private CancellationTokenSource schedulerCts;

        [STAThread]
        static void Main(string[] args)
        {
            if (args.Contains("/service"))
                ServiceBase.Run(new SylaRenService());
            else
                RunUI();
        }

        public static void CallRollEvent(object sender, EventArgs e)
        {
            RollEvent(sender, e);
        }

        /// <summary>
        /// Report collection loop: each run waits the delay that Scheduler.RunSchedulesAsync returns
        /// (15 x whatsUpFrequency seconds when it returns null).
        /// </summary>
        public void StartScheduler()
        {
            var cts = schedulerCts = new CancellationTokenSource();
            var logger = Log4NetService.Instance.GetLogger("SchedulerLoop");
            Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    TimeSpan? delay = null;
                    // A run whose database load fails cancels only its own token source.
                    using (var runCts = CancellationTokenSource.CreateLinkedTokenSource(cts.Token))
                    {
                        try
                        {
                            delay = await Scheduler.RunSchedulesAsync(runCts);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Exception in report collection: " + ex);
                        }
                    }
                    try
                    {
                        await Task.Delay(delay ?? TimeSpan.FromSeconds(15 * Squirrel.Default.whatsUpFrequency), cts.Token);
                    }
                    catch (OperationCanceledException) { }
                }
                logger.Info("Scheduler stopped.");
            });
        }

        public void StopScheduler()
        {
            schedulerCts?.Cancel();
        }

        internal void RestartScheduler(WhatsUpper whatsUpper)
        {
            StopScheduler();
            StartScheduler();
        }

        /// <summary>
        /// Reads the reports table's identity from sqlite_sequence; false when it could not be read.
        /// </summary>
        public bool TryIsReportIdentityTooHigh(long limit, out bool isTooHigh)
        {
            isTooHigh = false;
            try
            {
                using (var ctx = new snmpLocalEntities())
                {
                    long? seq = ctx.Database.SqlQuery<long?>("SELECT seq FROM sqlite_sequence WHERE name = @name",
                        new SQLiteParameter("@name", "reports")).FirstOrDefault();
                    isTooHigh = seq > limit;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log4NetService.Instance.GetLogger("Program").Warn("Could not read the reports identity: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Restarts the reports table's identity from 0 when it went over the limit.
        /// </summary>
        public void EmergencyResetReportsIfIdentityTooHigh(long limit)
        {
            try
            {
                using (var ctx = new snmpLocalEntities())
                {
                    int reset = ctx.Database.ExecuteSqlCommand("UPDATE sqlite_sequence SET seq = 0 WHERE name = @name AND seq > @limit",
                        new SQLiteParameter("@name", "reports"), new SQLiteParameter("@limit", limit));
                    if (reset > 0)
                        Log4NetService.Instance.GetLogger("Program").Warn("Reports identity was over " + limit + ", reset to 0.");
                }
            }
            catch (Exception ex)
            {
                Log4NetService.Instance.GetLogger("Program").Error("Exception while resetting the reports identity: " + ex.Message);
            }
        }
    }
}
