/*
 * Each run loads devices, oid dictionaries, schedules and oid types from one Entity Framework
 * context. For every monitored device with an address, it picks the oid types that are overdue or
 * have no schedule yet and posts the device to a parallel TransformBlock that queries it through
 * ReportCollection. A single consumer task drains the block, adds the returned reports to the
 * context and moves each queried schedule forward. After the block and consumer finish, it waits
 * for Program.DbLock to clear and saves everything in one SaveChanges. RunScheduler then turns the
 * earliest pending query time into the delay before the next run.
 */
using CyneVan.EF;
using MelleVan.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks.Dataflow;
using System.Threading.Tasks;
using Easy.Logger.Interfaces;
using Easy.Logger;

namespace MelleVan
{
    public class Scheduler
    {
        ILogService LogService = Log4NetService.Instance;
        List<device> LocalDevsList;
        List<oidDictionary> LocalOidDictionariesList;
        BindingList<schedule> LocalScheduleList;
        ReadOnlyCollection<oidType> LocalOidTypes;
        snmpLocalEntities Snmps;
        IEasyLogger Logger;
        CancellationTokenSource Cts;
        /// <summary>
        /// Incremented by every constructor call, so each instance gets its own logger name, such
        /// as "Scheduler1" and then "Scheduler2".
        /// </summary>
        static int ClassCnt = 0;
        ReportCollection ReportCollectionInstance;

        /// <summary>
        /// Set during SchedulerQueryDevices and logged by RunScheduler: TriedDevices counts devices
        /// posted to the block, SuccessDevices counts results that came back with reports.
        /// </summary>
        int TriedDevices;
        int SuccessDevices;

        /// <summary>
        /// If loading fails, the error is logged and the caller's token source is cancelled,
        /// leaving the lists null.
        /// </summary>
        public Scheduler(CancellationTokenSource canctoksource)
        {
            ClassCnt++;
            Logger = LogService.GetLogger(this.GetType().Name + ClassCnt);
            Logger.Debug("I am in Scheduler!");
            Cts = canctoksource;
            Snmps = new snmpLocalEntities();
            // Change detection stays off while reports and schedules are edited; it is switched on
            // only around SaveChanges in SchedulerQueryDevices, where the edits are picked up.
            Snmps.Configuration.AutoDetectChangesEnabled = false;

            try
            {
                // Blocks the calling thread, polling every five seconds until Program.DbLock is
                // cleared.
                while (Program.DbLock)
                    Task.Delay(5000).Wait();

                Snmps.devices.Load();
                Snmps.oidDictionaries.Load();
                Snmps.schedules.Load();

                LocalDevsList = Snmps.devices.Include(i => i.deviceType)
                    .Include(i => i.deviceType.oidGroups).ToList();
                LocalOidDictionariesList = Snmps.oidDictionaries.Include(i => i.oidGroup.deviceTypes)
                    .Include(i => i.oidType).ToList();
                // Because schedules were loaded into Local first, this binding list tracks the
                // context's schedules, so a schedule added to it in UpsertSchedules is added to
                // the context as well.
                LocalScheduleList = Snmps.schedules.Local.ToBindingList();
                // Read-only snapshot that SchedulerQueryDevices copies for each device to find oid
                // types that have no schedule.
                LocalOidTypes = new ReadOnlyCollection<oidType>(Snmps.oidTypes.ToList());
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in Scheduler constructor: " + ex.ToString());
                Cts.Cancel();
            }
        }

        /// <summary>
        /// Returns the delay until the next run, or null when nothing ran or the run was cancelled.
        /// </summary>
        public static async Task<TimeSpan?> RunSchedulesAsync(CancellationTokenSource cancellationTokenSource)
        {
            var scheduler = new Scheduler(cancellationTokenSource);
            // The context is disposed when the run ends, including after a failed constructor.
            using (scheduler.Snmps)
            {
                scheduler.ReportCollectionInstance = new ReportCollection(scheduler.Logger);

                // With no oid types loaded (or none read, when the load failed) there is nothing to
                // schedule, so the run returns null and no delay is set.
                if (scheduler.LocalOidTypes?.Count() > 0)
                    return await scheduler.RunScheduler(cancellationTokenSource.Token);
                else
                {
                    Log4NetService.Instance.GetLogger("RunSchedulesAsync").Warn("No localOidTypes, so scheduler won't run!");
                    return null;
                }
            }
        }

        async Task<TimeSpan?> RunScheduler(CancellationToken ct)
        {
            TimeSpan? TimeSpanToWait = null;
            bool badApple = false;

            try
            {

                if (ct.IsCancellationRequested)
                    return null;

                var watch = Stopwatch.StartNew();
                Program.serviceStatus.ReportCollectionRunning = true;
                Program.serviceStatus.NextReportCollectionTime = null;

                badApple = await SchedulerQueryDevices(ct);

                Program.serviceStatus.ReportCollectionRunning = false;
                watch.Stop();

                Process proc = Process.GetCurrentProcess();
                Logger.Info("Current memory usage is: " + proc.PrivateMemorySize64 + " Elasped time in ReportCollection: " + watch.ElapsedMilliseconds + "ms");
                Logger.Info("Tried " + TriedDevices + " - Got reports from " + SuccessDevices + " devices");
                proc.Dispose();

                long enabledDeviceState = (long)DeviceStatus.Monitored;
                // Takes the earliest non-null queryTime among schedules whose device has the
                // Monitored bits, minus now; with none, the fallback is 15 × whatsUpFrequency
                // seconds. Example: earliest 10:05 at 10:00 gives five minutes.
                TimeSpanToWait = (LocalScheduleList.Where(w => w.queryTime.HasValue && (w.device.status & enabledDeviceState) == enabledDeviceState).Min(m => m.queryTime)
                    ?? DateTime.Now.AddSeconds(15 * Squirrel.Default.whatsUpFrequency)) - DateTime.Now;
            }
            catch (OperationCanceledException e)
            {
                Program.serviceStatus.ReportCollectionRunning = false;
                Logger.Info("Scheduler was canceled");
            }
            catch (Exception e)
            {
                Program.serviceStatus.ReportCollectionRunning = false;
                Logger.Info("Exception in RunScheduler: " + e);
                throw;
            }

            // Overdue (negative) waits, and long waits after a failed device or save, are reset to
            // the retry interval. With whatsUpFrequency 4, both -3 s and 10 min become 60 s. A
            // null wait after cancellation compares false and stays null.
            if ((badApple && TimeSpanToWait > TimeSpan.FromSeconds(15 * Squirrel.Default.whatsUpFrequency)) || TimeSpanToWait < TimeSpan.FromMilliseconds(0))
            {
                TimeSpanToWait = TimeSpan.FromSeconds(15 * Squirrel.Default.whatsUpFrequency);
            }

            Logger.Info("Scheduled delay: " + TimeSpanToWait + ". NEXT GENERATION OF TASK!");

            // A null delay clears the next-collection time; a zero delay reports now.
            Program.serviceStatus.NextReportCollectionTime = TimeSpanToWait.HasValue ? TimeSpanToWait.Value > new TimeSpan()
                ? DateTime.Now.Add(TimeSpanToWait.Value) : DateTime.Now
                : (DateTime?)null;

            return TimeSpanToWait;
        }



        /// <summary>
        /// Returns true when any queried device produced no reports or the save failed;
        /// RunScheduler uses this to shorten the next delay.
        /// </summary>
        async Task<bool> SchedulerQueryDevices(CancellationToken ct)
        {
            var badApple = false;
            Logger.Info("Running SchedulerQueryDevice");

            // Any failure of a single query is turned into a null report list, so one bad device
            // neither faults the block nor stops the others.
            var QueryDevicesForReportBlock = new TransformBlock<
                (device device, List<oidDictionary> RequiredOidDictionaries, List<oidType> RequiredOidTypes, CancellationToken cancellationToken),
                (List<oidType> RequiredOidTypes, device device, List<report> reports)>(async request =>
                {
                    try
                    {
                        return await ReportCollectionInstance.QueryDeviceParseResultIntoLocalDbFormat(request.device, request.RequiredOidDictionaries,
                            request.RequiredOidTypes, request.cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.Info("QueryDevicesForReportBlock was canceled");
                        return (request.RequiredOidTypes, request.device, null);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Exception in QueryDevicesForReportBlock " + e.Message + " stack: " + e.ToString());
                        return (request.RequiredOidTypes, request.device, null);
                    }
                },
            new ExecutionDataflowBlockOptions
            {
                MaxDegreeOfParallelism = Squirrel.Default.NumberOfParallelReportCollection,
                CancellationToken = ct
            });

            // The only reader of the block; OutputAvailableAsync returns false once the block is
            // completed and emptied, which ends the loop.
            async Task ProcessResultsAsync()
            {
                while (await QueryDevicesForReportBlock.OutputAvailableAsync())
                {
                    var receivedResult = QueryDevicesForReportBlock.Receive();

                    if (receivedResult.reports != null)
                    {
                        Snmps.reports.AddRange(receivedResult.reports);
                        try
                        {
                            UpsertSchedules(receivedResult.device, receivedResult.RequiredOidTypes);
                        }
                        catch (Exception e)
                        {
                            Logger.Warn("UpsertSchedulesExc: " + e);
                        }
                        SuccessDevices++;
                    }
                    else
                        badApple = true;
                }
            }

            // Started before devices are posted, so results are consumed while the producer is
            // still sending.
            var ResultProcessorTask = ProcessResultsAsync();

            foreach (var devicesItem in LocalDevsList)
            {
                ct.ThrowIfCancellationRequested();

                DeviceStatus deviceStatus = (DeviceStatus)devicesItem.status;
                if (deviceStatus.HasFlag(DeviceStatus.Monitored))
                {
                    if (devicesItem.ipAddress == "")
                        continue;

                    List<oidType> RequiredOidTypes = new List<oidType>();

                    var NonRequiredOidTypes = new List<oidType>(LocalOidTypes);
                    // A null queryTime never compares as earlier than now, so a schedule with no
                    // time is never due. Example: oid types A, B and C, where A is past due and B
                    // is in the future, gives A and C.
                    foreach (schedule scheduleItem in LocalScheduleList.Where(s => s.device == devicesItem))
                    {
                        NonRequiredOidTypes.Remove(scheduleItem.oidType);
                        if (scheduleItem.queryTime < DateTime.Now)
                        {
                            RequiredOidTypes.Add(scheduleItem.oidType);
                        }
                    }

                    RequiredOidTypes.AddRange(NonRequiredOidTypes);
                    var dt = devicesItem.deviceType;

                    List<oidDictionary> RequiredOidDictionaries = null;

                    // DefaultOidGroups is a semicolon-separated list of group ids compared with
                    // oidGroupsId as text; "1;3" selects dictionaries in groups 1 and 3.
                    if (Squirrel.Default.OfflineMode && dt.oidGroups.Count == 0)
                    {
                        RequiredOidDictionaries = LocalOidDictionariesList.Where(o => RequiredOidTypes.Contains(o.oidType)
                            && Squirrel.Default.DefaultOidGroups.Split(';').ToList().Contains(o.oidGroupsId.ToString())).ToList();
                    }
                    else
                    {
                        RequiredOidDictionaries = LocalOidDictionariesList.Where(o =>
                    RequiredOidTypes.Contains(o.oidType) && dt.oidGroups.Contains(o.oidGroup)).ToList();
                    }
                    // Devices with no matching dictionaries are neither queried nor counted as
                    // tried.
                    if (RequiredOidDictionaries.Count >= 1)
                    {
                        TriedDevices++;
                        await QueryDevicesForReportBlock.SendAsync((devicesItem, RequiredOidDictionaries, RequiredOidTypes, ct));
                    }
                }
            }
            // The block must complete and the consumer finish before saving, so that every report
            // and schedule change is in the context; if ct was cancelled, awaiting Completion
            // throws.
            QueryDevicesForReportBlock.Complete();
            await QueryDevicesForReportBlock.Completion;
            Logger.Debug("QueryDevicesForReportBlock completed, waiting for results.");

            await ResultProcessorTask;

            try
            {
                // Blocks the thread, checking Program.DbLock every second before writing.
                while (Program.DbLock)
                    Thread.Sleep(1000);
                // Turned on only for this save, so SaveChanges detects the changed schedule times;
                // the returned count is the number of entries written.
                Snmps.Configuration.AutoDetectChangesEnabled = true;

                Logger.Debug("Saved " + Snmps.SaveChanges() + " changes to LocalDB");
                Snmps.Configuration.AutoDetectChangesEnabled = false;
            }
            catch (DbEntityValidationException e)
            {
                Logger.Error("EntityValdiationError: " + EntityFrameworkExceptionHelper.GetValidationErrors(e));
                badApple = true;
            }
            catch (Exception e)
            {
                Logger.Error("Error while saving entites: " + e.Message + " inner: " + (e.InnerException != null ? e.InnerException.Message : "none"));
                badApple = true;
            }

            return badApple;
        }



        /// <summary>
        /// Each queried oid type is moved to now plus its frequency in minutes, so 30 at 10:00
        /// gives 10:30. A frequency of 0 stores null, which never becomes due and is left out of
        /// the next-run delay. An oid type without a schedule gets a new one, so it stops counting
        /// as unscheduled.
        /// </summary>
        void UpsertSchedules(device deviceToSchedule, List<oidType> RequiredOidTypes)
        {
            foreach (var item in RequiredOidTypes)
            {
                schedule existingSchedule = LocalScheduleList.Where(s => s.device == deviceToSchedule && item.Equals(s.oidType)).FirstOrDefault();
                if (existingSchedule != null)
                {

                    if (item.frequency == 0)
                    {
                        existingSchedule.queryTime = null;
                    }
                    else
                    {
                        existingSchedule.queryTime = DateTime.Now.AddMinutes(item.frequency);
                    }
                    continue;
                }
                schedule tmp = new schedule();
                tmp.device = deviceToSchedule;
                tmp.oidTypesId = item.id;
                tmp.queryTime = item.frequency != 0 ? DateTime.Now.AddMinutes(item.frequency) : (DateTime?)null;

                // Adding to the bound list puts the new schedule into the context for the
                // following SaveChanges.
                LocalScheduleList.Add(tmp);

            }
        }

    }
}
