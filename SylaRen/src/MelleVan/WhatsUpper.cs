/*
 * Polls the server for one pending task, carries it out against the local SNMP database, the
 * devices or the log folders, and reports the outcome back with the task's id. Whatsup first
 * checks for cancellation and a bad local database, then calls whatsUpAsync and branches on the
 * returned soapRequest string. Each branch ends by calling sayRogerAsync on success or
 * sayNegativeAsync on failure with resp.taskId. RunningLock is set on entry and cleared before
 * every return statement. Program.DbLock guards direct report-table work, and the scheduler is
 * stopped and restarted around tasks that rewrite dictionaries or remove devices.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Easy.Logger;
using System.Collections.Concurrent;
using MelleVan.Properties;
using System.Management;
using System.Data.Entity.Validation;
using System.Security.AccessControl;
using System.Security.Principal;
using Ionic.Zlib;
using Lextm.SharpSnmpLib;
using System.IO;
using System.Collections.Generic;

using System.Data.Entity.Infrastructure;
using System.Diagnostics;
using log4net.Repository.Hierarchy;
using log4net;
using static Lextm.SharpSnmpLib.Messaging.Messenger;
using System.IO.Compression;
using static System.IO.Compression.ZipArchiveEntry;
using System.Data.Entity;
using Newtonsoft.Json;
using static System.Data.Entity.Infrastructure.Design.Executor;
using static System.Data.Entity.Migrations.Model.UpdateDatabaseOperation;
using Lextm.SharpSnmpLib.Pipeline;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.CSharp.RuntimeBinder;
using System.Dynamic;

namespace MelleVan
{
    partial class WhatsUpper
    {
        /// <summary>
        /// Returns "CANCELED", "BADDB", the server's result string, an acknowledgement result, or
        /// the fixed "WA last return" once a task branch runs to the end.
        /// </summary>
        private async Task<string> Whatsup(CancellationTokenSource cts)
        {
            // Set before any check so other code sees a run in progress; every return below resets
            // it to false first.
            RunningLock = true;
            // More than ten bad database loads (badDbCounter of 11 or higher) cancels the shared
            // source. A cancelled CancellationTokenSource stays cancelled, so every later call
            // with the same source also returns "CANCELED".
            if (badDbCounter > 10)
            {
                cts.Cancel();
            }
            // Also catches a cancellation requested elsewhere, not only the one triggered by the
            // counter just above.
            if (cts.IsCancellationRequested)
            {
                logger.Error("Whatsupper cancelled. " + (badDb ? "Because of high badDb count": ""));
                RunningLock = false;
                return "CANCELED";
            }
            //If the localDB is bad during the previous run, reloading it.
            if (badDb) {
                // No server call is made on this run; the local lists are reloaded and the caller
                // gets "BADDB".
                logger.Warn("Whatsupper returned BADDB. Retry count: " + badDbCounter + (" Will retry."));
                RunningLock = false;
                LoadLocalDBElements();
                return "BADDB";
            }
            // ConfigureAwait(false) lets the rest of the method continue on a pool thread; nothing
            // below depends on the calling context.
            BravilorAPI.WhatsUpResponse resp = await BravilorAPI.whatsUpAsync().ConfigureAwait(false);
            // Server and auth status, and the last requested task name, are recorded before the
            // result is checked, so they reflect failed polls too.
            Program.serviceStatus.SetServerAndAuthStatusBasedOnResponse(resp);
            Program.serviceStatus.LastWhatsupTask = resp.soapRequest;
            // resp is never null: a failed or empty answer comes back with badresult set.
            if (resp is null || resp.result != "OK")
            {
                logger.Warn("WhatsUpAskAsync response: " + resp.result);
                // Auth is tested first, so when both auth and server checks fail only the
                // AUTHERROR notification is sent.
                if (!Program.serviceStatus.AuthOk) { 
                    await UIMessagesHelper.SendNotificationToUI(new UIMessage { Muteable = true, Message = "AUTHERROR" }, Program.PipeServerOfService);
                }
                else if(!Program.serviceStatus.ServerOk) {
                    await UIMessagesHelper.SendNotificationToUI(new UIMessage { Muteable = true, Message = "CONNEXP" }, Program.PipeServerOfService);
                }
                RunningLock = false;
                return resp.result;
            }

            // "none" means the server has no task; the method returns the poll's own result, not
            // an acknowledgement.
            if (resp.soapRequest == "none")
            {
                logger.Trace("WhatsUpper: whatsUp response: " + resp.soapRequest+". There was nothing to do!");
                RunningLock = false;
                return resp.result;
            }
            if (resp.soapRequest == "syncDictionary")
            {
                // Polls the discovery flag every 10 seconds with no upper bound on the wait, so
                // the dictionary is never rewritten while discovery runs.
                while(Program.serviceStatus.DiscoveryRunning) { 
                    await Task.Delay(10000);
                }
                // The scheduler is stopped before the sync and restarted after it, whether the
                // sync succeeds or throws, because the catch below swallows the exception.
                program.StopScheduler();
                try
                {
                    // A true return from SyncDictionaryAsync is handled as the error path and
                    // answered with sayNegative. False is answered with sayRoger.
                    if (await SyncDictionary.SyncDictionaryAsync(resp.soapResponseDict, snmpw))
                    {
                        // Both outcomes reload the in-memory element lists so they match whatever
                        // the sync wrote to the database.
                        LoadLocalDBElements();
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("Error during syncDict. sayNegative result: " + response.result);
                    }
                    else {
                        LoadLocalDBElements();
                        var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                        logger.Info("syncDict OK. sayRoger result: " + res.result);
                    }
                    logger.Info("WhatsUp asked for syncDict. SUCCESS");
                }
                catch(Exception ex)
                {
                  await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Warn("Exception in WhatsUpper syncDict:"+ex?.ToString());
                }
                program.RestartScheduler(this);

            }
            else if (resp.soapRequest == "syncFrequencies")
            {
                try { 
                    // Merges the server's oid types into the local oidTypes set. The saved event
                    // then tells listeners the local database changed.
                    BravilorAPI.AddOrUpdateEntities(resp.soapResponseFreq.oidTypes, snmpw.oidTypes, snmpw);
                    var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                    Discovery.FireLocalDbSavedEvent(this, "SyncFreqs");
                    logger.Debug("syncFreq ok. sayRoger result: "+res.result);
                    logger.Info("WhatsUp asked for syncFrequencies. SUCCESS");
                }
                catch (Exception ex) { 
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper ResponseFreq:" + ex.Message+ "sayNegative resp: " + response.result);
                }
            }
            else if (resp.soapRequest == "syncSettings")
            {
                try
                {
                    // The new log level is applied to the log4net root at once and a
                    // configuration-changed event is raised, so it takes effect without restarting
                    // the service.
                    Squirrel.Default.loglevel = resp.soapResponseSet.timeshift;
                    ((Hierarchy)LogManager.GetRepository()).Root.Level = BravilorAPIShared.loglevelDictionary[Squirrel.Default.loglevel];
                    ((Hierarchy)LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                    Squirrel.Default.whatsUpFrequency = resp.soapResponseSet.frequency;
                    Squirrel.Default.AlertFrequency = resp.soapResponseSet.alertFrequency;
                    // Save persists the level and both frequencies; each stored setting is then
                    // logged by name.
                    Squirrel.Default.Save();
                    logger.Info("SyncSettings request from server. The saved settings were the following: ");
                    foreach (System.Configuration.SettingsProperty currentProperty in Squirrel.Default.Properties)
                    {
                        logger.Info(currentProperty.Name+": "+Squirrel.Default[currentProperty.Name]);
                    }

                    var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                    logger.Debug("syncSettings ok. sayRoger result: "+res.result);
                    logger.Info("WhatsUp asked for syncSettings. SUCCESS");
                }
                catch (Exception ex)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper ResponseSettings:" + ex.Message + "sayNegative resp: " + response.result);
                }
            }
            else if (resp.soapRequest == "syncDevices")
            {
                try
                {
                    // Only devices with isPrinter equal to 1 are sent. status becomes true only
                    // when every bit of DeviceStatus.Monitored is set in the device's status
                    // value.
                    var temp = snmpw.devices.Where(d => d.isPrinter==1).Select(m => new BravilorAPI.Device
                    {
                        macAddress = m.macAddress,
                        ipAddress = m.ipAddress,
                        name = m.deviceType.name,
                        requestDictionary = false,
                        dateInsert = m.dateInsert,
                        status = (m.status & (long)DeviceStatus.Monitored) == (long)DeviceStatus.Monitored ? true : false
                    }).ToList();
                    // An ExpandoObject lets the request body be built with exactly the fields
                    // password, devices and taskId.
                    dynamic localDevices = new ExpandoObject();
                    localDevices.password = authO;
                    localDevices.devices = temp;
                    localDevices.taskId = resp.taskId;
                    BravilorAPI.SyncDevicesResponse result = await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPI.SyncDevicesResponse>("syncDevices", localDevices).ConfigureAwait(false);
                    // Success needs "OK" and as many returned MAC addresses as devices sent. For
                    // example, sending 4 printers and getting 3 MACs back leads to sayNegative,
                    // and nothing is changed locally.
                    if (result.result == "OK" && result.macAddresses.Count == temp.Count)
                    {
                        if (result.activeDevices != null)
                        { 
                            // Walks every local device, printers or not. Each device's Monitored
                            // bit is set when its MAC, with dashes removed ("AA-BB-CC-DD-EE-FF"
                            // becomes "AABBCCDDEEFF"), is in activeDevices, and cleared otherwise.
                            foreach (var nd in localDevsList)
                            {
                                var prevstatus = nd.status;
                                if(result.activeDevices.Contains(nd.macAddress.Replace("-",string.Empty)))
                                    nd.status = prevstatus | (long)DeviceStatus.Monitored;
                                else
                                    nd.status = prevstatus & ~(long)DeviceStatus.Monitored;
                            }
                        }
                        if(result.deviceLicenses != null)
                        {
                            foreach (var licenseDictElement in result.deviceLicenses)
                            {
                                // License keys are matched against dash-free MACs. A key with no
                                // matching local device is skipped, and only the first match
                                // receives the license type name.
                                if (localDevsList.Where(w => w.macAddress.Replace("-", string.Empty).Equals(licenseDictElement.Key)).Count() > 0)
                                    localDevsList.Where(w => w.macAddress.Replace("-", string.Empty).Equals(licenseDictElement.Key)).First().licenseText = licenseDictElement.Value.licenseTypesName;
                            }
                        }
                        // Status and license changes are persisted only on the success branch; the
                        // failure branch leaves the database untouched.
                        snmpw.SaveChanges();
                        Discovery.FireLocalDbSavedEvent(this, "syncDevices");
                        var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                        logger.Debug("syncDevices ok. sayRoger result: " + res.result);
                        logger.Info("WhatsUp asked for syncDevices. SUCCESS");
                    }
                    else
                    {
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("syncDevices FAIL. sayRoger result: " + response.result);
                        logger.Warn("WhatsUp asked for syncDevices. FAILURE - number of MAC addresses in answer does not match.");
                    }
                    
                }
                catch (Exception ex)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper syncDevices:" + ex.Message + "sayNegative resp: " + response.result);
                }
            }
            else if (resp.soapRequest == "removeDevice")
            {
                program.StopScheduler(); //To avoid nullreference exceptions in the Discovery schedule
                try
                {
                    var taskResult = "";
                    // A null or empty MAC leaves taskResult as "", so the check below throws and
                    // the task is answered with sayNegative.
                    if (resp.soapResponseDeleteDevice.macAddress!=null && resp.soapResponseDeleteDevice.macAddress!= "")
                    {
                        // Matches the MAC exactly as sent, dashes included, unlike the
                        // dash-stripped comparison in syncDevices.
                        var device = localDevsList.Where(r => r.macAddress == resp.soapResponseDeleteDevice.macAddress).FirstOrDefault();
                        if (device == null)
                            throw new Exception("DeviceManagement.DeleteDevice: no device found in the client with this MAC : " + resp.soapResponseDeleteDevice.macAddress);
                        taskResult = await DeviceManagement.DeleteDevice(device.macAddress, true);
                    }
                    // Any DeleteDevice result other than "OK" is turned into an exception so that
                    // it reaches the single sayNegative path.
                    if (taskResult != "OK")
                        throw new Exception("DeviceManagement.DeleteDevice response was NOT OK!");
                    var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                    logger.Debug("removeDevice ok. sayRoger result: " + res.result);
                    logger.Info("WhatsUp asked for removeDevice. SUCCESS");
                    // The saved event fires only after the acknowledgement succeeds; the scheduler
                    // is restarted below on both outcomes.
                    Discovery.FireLocalDbSavedEvent(this, "RemoveDevice");
                }
                catch (Exception ex)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper removeDevice:" + ex.Message + " sayNegative resp: " + response.result);
                }
                program.RestartScheduler(this);
            }
            
            else if (resp.soapRequest == "syncVersions") {
                // This branch throws on purpose, so a syncVersions task is always answered with
                // sayNegative and the scheduler restarted.
                program.StopScheduler();
                try
                {
                    //We are no longer supporting the previous kind of version sync.
                    throw new Exception("This API call is deprecated!");
                }
                catch (Exception ex)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper syncVersions:" + ex.Message + "sayNegative resp: " + response.result);
                }
                program.RestartScheduler(this);
            }

            else if (resp.soapRequest == "report")
            {
                // Tracks whether this call set Program.DbLock, so that the finally blocks clear it
                // only in that case.
                bool reportLockHeld = false;
                try
                {
                    // Waits at most one second for the upload slot. If another upload holds it,
                    // the task is refused and the method returns before the inner try, so Release
                    // is never called for a slot that was not taken.
                    var reportUploadWaitResult = await ReportUploadSemaphore.WaitAsync(TimeSpan.FromSeconds(1));
                    if (!reportUploadWaitResult)
                    {
                        logger.Warn("Report upload skipped because another report upload is already running.");
                        var runningResponse = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Info("Report upload already running. sayNegative resp: " + runningResponse.result);
                        RunningLock = false;
                        return runningResponse.result;
                    }

                    try
                    {
                        Program.DbLock = true;
                        reportLockHeld = true;

                        // With no pending reports, the identity is reset if it is above 2,000,000,
                        // and the task is acknowledged. This return runs the inner finally, which
                        // releases DbLock and the semaphore.
                        if (snmpw.reports.Count() < 1)
                        {
                            program.EmergencyResetReportsIfIdentityTooHigh(2000000);
                            var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                            logger.Info("WhatsUp asked for report. There were no new reports. SayRoger: " + res.result);
                            RunningLock = false;
                            return res.result;
                        }
                        else
                        {
                            // If the first upload succeeds but reports remain and the identity is
                            // above 2,000,000, a second upload runs. If the identity check itself
                            // fails while reports remain, the task is failed.
                            var uploadFailed = !(await UploadReportsAsync());
                            var isTooHigh = false;

                            // For example, if the first upload empties the table and the check
                            // reports too high, nothing more is uploaded and the reset below runs.
                            // If reports remain but the identity is not too high, the task still
                            // succeeds and those reports wait for a later run.
                            if (!uploadFailed)
                            {
                                var hasReports = snmpw.reports.Count() > 0;
                                if (!program.TryIsReportIdentityTooHigh(2000000, out isTooHigh))
                                {
                                    if (hasReports)
                                        uploadFailed = true;
                                }
                                else if (hasReports && isTooHigh)
                                {
                                    uploadFailed = !(await UploadReportsAsync());
                                    if (!uploadFailed && !program.TryIsReportIdentityTooHigh(2000000, out isTooHigh))
                                        uploadFailed = true;
                                }
                            }

                            // The identity reset runs only when uploading succeeded and the last
                            // check found the identity too high.
                            if (!uploadFailed && isTooHigh)
                            {
                                program.EmergencyResetReportsIfIdentityTooHigh(2000000);
                            }

                            // DbLock is released before the network acknowledgement, so the
                            // database is not held while waiting on the server.
                            Program.DbLock = false;
                            reportLockHeld = false;

                            if (!uploadFailed)
                            {
                                var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                                logger.Debug("report ok. sayRoger result: " + res.result);
                                logger.Info("WhatsUp asked for report. SUCCESS");
                            }
                            else
                            {
                                var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                                logger.Info("Problem in one of WhatsUpper report HTTP response. sayNegative resp: " + response.result);
                            }
                        }
                    }
                    finally
                    {
                        if (reportLockHeld)
                        {
                            Program.DbLock = false;
                            reportLockHeld = false;
                        }

                        // Reached only after WaitAsync succeeded, because the early refusal
                        // returns outside this try.
                        ReportUploadSemaphore.Release();
                    }

                }
                catch (Exception ex)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper report: " + ex.Message + "sayNegative resp: " + response.result);
                }
                finally
                {
                    // Clears DbLock if it is still marked held after an exception passed through
                    // the inner finally.
                    if (reportLockHeld)
                    {
                        Program.DbLock = false;
                        reportLockHeld = false;
                    }
                }
            }
            else if (resp.soapRequest == "log")
            {
                // Logs are read from the logs, serviceLogs and UIlogs folders under the
                // machine-wide application data folder.
                string logdirpath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Rendes\logs";
                logger.Info("Log will be rolled!");
                try
                {
                    // The token carries the pipeline block, the success flags and the map from
                    // integer keys to file names for this upload.
                    var token = new WebrequestItemPoolToken();
                    //Call the event logic class
                    Program.CallRollEvent(null, EventArgs.Empty);
                    // Each roll notification has its own try, so a failure in one does not stop
                    // the other or the upload.
                    try { 
                    this.pc.SendMessage("LogRoll");
                    }catch (Exception ex) { 
                        logger.Warn("Exception in Whatsupper log - sending LogRoll message to UpdaterService ex: "+ex.Message);
                    }
                    try { 
                        // Wait blocks until the send completes; any failure arrives wrapped in an
                        // AggregateException and is only logged.
                        Program.PipeServerOfService.SendMessageAsync("LogRoll").Wait();
                    }
                    catch (Exception ex) { 
                        logger.Warn("Exception in Whatsupper log - sending LogRoll message to MainService ex: "+ex.Message);
                    }
                    logger.Info("Log rolled!");
                    // Pauses two seconds after the roll before the log folders are read.
                    await Task.Delay(2000);
                    //Readies the pipeline
                    //The input is a list of logs, the output from this object is what the webrequest should get. 
                    //The finished list will be pushed into the webrequestblock.
                    token.WebrequestTaskBlock = new TransformBlock<List<BravilorAPI.Log>, BravilorAPI.LogResponse>(
                        async logList => await GetLogResponse(logList),
                        new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = Squirrel.Default.MaximumNumberOfParallelWhatsupResponses, CancellationToken = cts.Token });
                    // BadApple starts false and goodToGo true. The loop below stops once goodToGo
                    // becomes false or a round finds no entries.
                    token.BadApple = false;
                    token.goodToGo = true;
                    token.IntegerkeyedFilenameList = new Dictionary<int, string>();
                    //A webrequest task runner 
                    Task t = Task.Run( async () => { await WebrequestTaskRunner(token); } );
                    // One counter is passed by ref through all three folder reads, so file keys
                    // stay unique across the whole upload.
                    int IntegerkeyedFilenameListIdentity = 0;
                    while (token.goodToGo)
                    {
                        postBodySizeLimit = Squirrel.Default.postBodySizeLimit;
                        // Settings below 700000 are raised to 800000; for example, 500000 becomes
                        // 800000 while 750000 is used as it is.
                        if (postBodySizeLimit < 700000)
                        { //this is the default value 
                            postBodySizeLimit = 800000; //this is the new value - makes it possible to override by hand in config. Cannot be too high.
                        }
                        //We process the log directory of the service
                        var logBatch = ProcessLogDirectory(logdirpath, ref IntegerkeyedFilenameListIdentity, ref token.IntegerkeyedFilenameList, LogType.logsDir);
                        //We add the rest of the directories
                        var servicelogDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Rendes\serviceLogs";
                        var uiLogDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Rendes\UIlogs";
                        logBatch.AddRange(ProcessLogDirectory(servicelogDir, ref IntegerkeyedFilenameListIdentity, ref token.IntegerkeyedFilenameList, LogType.serviceLogsDir));
                        logBatch.AddRange(ProcessLogDirectory(uiLogDir, ref IntegerkeyedFilenameListIdentity, ref token.IntegerkeyedFilenameList, LogType.UIlogsDir));

                        //That is the log files in one send
                        if (logBatch.Count > 0)
                        {
                            // SendAsync waits when the block cannot accept the batch yet, which
                            // throttles folder reading to the upload speed.
                            await token.WebrequestTaskBlock.SendAsync(logBatch);
                        }
                        else
                        { //if there are no new logs we will break the while loop
                            // The loop ends on the first round whose three folder reads together
                            // produce no entries.
                            break;
                        }
                    }
                    //Means no more sending
                    token.WebrequestTaskBlock.Complete();
                    try
                    {
                        //We wait for the final return value
                        await token.WebrequestTaskBlock.Completion;
                        await t;
                    }
                    catch (Exception e)
                    {
                        logger.Warn("WebRequestTaskBlock canceled by code");
                        token.BadApple = true;
                        logger.Warn("WebrequestTaskBlock Completion await ex: " + e);
                    }
                    //Everything turned out okay
                    if (!token.BadApple)
                    {
                        //Forwarding response back to the main server
                        var respp = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                        logger.Info("WhatsUp asked for log. SUCCESS sayRoger: " + respp.result);
                    }
                    else
                    {
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("Problem in one of WhatsUpper LOG HTTP response. sayNegative: " + response.result);
                    }
                    // Drops the references to the pipeline and runner task once the
                    // acknowledgement is sent.
                    token = null;
                    t = null;
                }
                catch (Exception ex)
                {
                    // On any failure, the exception text is uploaded as a single log entry with id
                    // 1 and priority 1 before the task is answered with sayNegative.
                    dynamic datac = new ExpandoObject();
                    datac.password = authO;
                    datac.taskId = resp.taskId;
                    // The entry's time uses the "yyyy-MM-dd HH:mm:ss" format, the same one used
                    // for report query times below.
                    datac.logs = new BravilorAPI.Log[] { new BravilorAPI.Log { id = 1, logDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), logType = 0, macAddress = "", priority = 1, message = ex.ToString() } };
                    await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPI.LogResponse>("log", datac).ConfigureAwait(false);
                    var respp = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper 'Log':" + ex.Message + "sayNegative resp: " + respp.result);

                }
            }
            else if (resp.soapRequest == "update")
            {
                try
                {
                    // DbLock is held only around the raw SQL that deletes every row of the reports
                    // table. The catch clears it too, in case the command throws.
                    Program.DbLock = true;
                    int deletedReports = snmpw.Database.ExecuteSqlCommand(@"DELETE FROM reports");
                    logger.Debug(deletedReports.ToString() + " records deleted from reports");
                    Program.DbLock = false;
                    var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                    logger.Info("Update task sayRoger resp: " + res.result);
                }
                catch (Exception ex)
                {
                    Program.DbLock = false;
                    logger.Error("Exception in update task: " + ex);
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Update task sayNegative resp: " + response.result);
                }
            }
            else if (resp.soapRequest == "deviceReport")
            {
                try
                {
                    //Null macs and empty strings
                    if (resp.soapResponseDeviceReport.macAddress == null || resp.soapResponseDeviceReport.macAddress == "") {
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("Server sent no valid mac address for deviceReport task. Mac was: " + resp.soapResponseDeviceReport.macAddress + "sayNegative resp: " + response.result);
                        this.RunningLock = false;
                        return response.result;
                    }
                    // Uses an exact MAC match against the in-memory device list, so the MAC must
                    // be in the same form as stored locally.
                    var device = localDevsList.Where(r => r.macAddress == resp.soapResponseDeviceReport.macAddress).FirstOrDefault();
                    if (device == null) {
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("DeviceReport task: The device cannot be found in localDb. Mac was: " + resp.soapResponseDeviceReport.macAddress + "sayNegative resp: " + response.result);
                        this.RunningLock = false;
                        return response.result;
                    }
                    var dt = device.deviceType;
                    
                    // Reads only dictionaries already loaded into the context (Local), keeping
                    // those whose group belongs to the device's type; no query is made.
                    var deviceOidDictionaries = snmpw.oidDictionaries.Local.Where(r => dt.oidGroups.Any(g => g.id == r.oidGroupsId)).ToList();
                    if (deviceOidDictionaries.Count < 1)
                    {
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Warn("DeviceReport task: No oids for device. Strange. Mac was: "+ resp.soapResponseDeviceReport.macAddress + "sayNegative resp: " + response.result);
                        this.RunningLock = false;
                        return response.result;
                    }
                    // Queries the device live with the shared cancellation token. A null reports
                    // list is treated as a failure.
                    var queryResult = await  new ReportCollection(this.logger).QueryDeviceParseResultIntoLocalDbFormat(device, deviceOidDictionaries, null, cts.Token);
                    if (queryResult.reports == null) { 
                        throw new Exception("Device report response was null");
                    }
                    List<BravilorAPI.Report> bravilorReports = new List<BravilorAPI.Report>();
                    var refreshedTime = DateTime.Now;
                    // Ids are the list positions 0 to n-1 and every entry gets the same timestamp;
                    // for example, three results get ids 0, 1 and 2.
                    for (int i = 0; i < queryResult.reports.Count; i += 1)
                    {
                        bravilorReports.Add(new BravilorAPI.Report { id = i, macAddress = device.macAddress, oidDictionaryId = (int)queryResult.reports[i].oidDictionary.id, value = queryResult.reports[i].value, queryTime = refreshedTime.ToString("yyyy-MM-dd HH:mm:ss") });
                    }
                    //We do not add the reports to the localDb
                    var reportResponse = await this.SendReportListToServerAsync(bravilorReports);
                    //If there were no savedIds, the report failed.
                    logger.Debug("ReportResponse was: "+reportResponse.result + ((reportResponse.savedIds != null) ? " saved: " + reportResponse.savedIds.Count : ""));
                    // A null or empty savedIds list counts as failure even when result itself is
                    // set.
                    if (reportResponse.savedIds == null || reportResponse.savedIds.Count<1){
                        logger.Warn("Report: some problem with server answer. result: "+reportResponse.result+" error: "+reportResponse.error+" badresult: "+reportResponse.badresult);
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Info("Problem in one of WhatsUpper report HTTP response. sayNegative resp: " + response.result);
                    }
                    else {
                        var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                        logger.Debug("deviceReport ok. sayRoger result: " + res.result);
                        logger.Info("WhatsUp asked for deviceReport - " + resp.soapResponseDeviceReport.macAddress + ". SUCCESS");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Exception in Whatsupper deviceReport: " + ex);
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Problem in WhatsUpper deviceReport. sayNegative resp: " + response.result);
                }
            }
            else if (resp.soapRequest == "fullDump")
            {
                LoadLocalDBElements(); //Just to make sure the last schedule query is shown in the dumps
                dynamic dumpRequest = new ExpandoObject();
                dumpRequest.password = authO;
                dumpRequest.macAddress = "";
                dumpRequest.taskId = resp.taskId;
                // A MAC asks for an SNMP dump of that one device; an empty or null MAC asks for a
                // dump of the whole local configuration.
                if (resp.soapResponseDump.macAddress != null && resp.soapResponseDump.macAddress != "")
                {
                    var device = localDevsList.Where(r => r.macAddress == resp.soapResponseDump.macAddress).FirstOrDefault();
                    if (device != null)
                    {
                        try
                        {
                            logger.Info("fullDump asked for device dump: " + device.macAddress);
                            // The device is pinged first; an unreachable device gets a text
                            // message as its dump instead of SNMP data.
                            if (await BravilorAPI.PingHost(device.ipAddress))
                            {
                                //returns a list of the ids with values
                                List<Variable> dumpResult = await BravilorAPI.GetSNMPDeviceDump("1.3", device.macAddress, device.ipAddress, this.snmpw, logger, device.deviceType.name);
                                //null if glitch - points to timeout
                                if (dumpResult == null)
                                {
                                    dumpRequest.dump = "Timeout with device " + device.macAddress + " in SNMP dump";
                                    logger.Warn("Timeout with device " + device.macAddress + " in SNMP dump");
                                }
                                else
                                {
                                    //return type is the ObjectIdentifier and string of Variable, data is of type ISnmpData, which in our case is OctetString.
                                    dumpRequest.dump = JsonConvert.SerializeObject(dumpResult.Select(d => new { id = d.Id, value = d.Data.ToString() }));
                                }
                            }
                            else
                            {
                                dumpRequest.dump = "Device cannot be reached via ping!";
                                logger.Warn("Device cannot be reached via ping!");
                            }
                            // macAddress is filled in after either outcome above, so a ping
                            // failure or timeout message still names the device.
                            dumpRequest.macAddress = device.macAddress;
                        }
                        catch (Exception ex)
                        {
                            // An exception here skips the upload and answers the task with
                            // sayNegative.
                            logger.Info("Exception in fulldump SNMP dump: " + ex.Message);
                            var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                            RunningLock = false;
                            return response.result;
                        }
                    }
                    else
                    {
                        // A MAC with no matching local device ends the task with sayNegative and
                        // no upload.
                        logger.Info("Bad IP for snmpDUMP.");
                        var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        RunningLock = false;
                        return response.result;
                    }
                }
                else
                {
                    // Builds one JSON object by hand with three keys. Each value is a serialized
                    // array: device types with their devices, schedules and groups; oid groups
                    // with their dictionaries; and every dictionary row from the database.
                    dumpRequest.dump = "{\"deviceTypes + oidGrouping + devices + schedules\": "
                        + JsonConvert.SerializeObject(localDevTypeList.Select(s => new { name = s.name, snmpVersion = s.snmpVersion.ToString(), devices = s.devices.Select(sw => new { macAddress = sw.macAddress, ipAddress = sw.ipAddress, serial = sw.serial, status = sw.status, isPrinter = sw.isPrinter, schedules = sw.schedules.Select(sche => new { oidTypesId = sche.oidTypesId, queryTime = sche.queryTime }) }), oidGroups = s.oidGroups.Select(se => new { id = se.id, name = se.name }) }).ToList())
                        + ",\"oidGroups + dictionaries\": "
                        + JsonConvert.SerializeObject(localOidGroupsList.Select(s => new { name = s.name, oidGroupsId = s.id, dictionaries = s.oidDictionaries.Select(se => new { id = se.id, name = se.name, oid = se.oid }) }).ToList())
                        + ",\"dictionaries\": "
                        + JsonConvert.SerializeObject(snmpw.oidDictionaries.Select(s => new { id = s.id, oidGroupsId = s.oidGroupsId, name = s.name, oid = s.oid, oidTypesId = s.oidTypesId, lastSync = s.lastSync }).ToList())
                        + "}";
                }
                // The upload needs no try: PostBRAVILORGetJson catches its own exceptions and a
                // failed or empty answer comes back with badresult set, never as null.
                var result = await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPIShared.GeneralResponse>("fullDump", dumpRequest).ConfigureAwait(false);

                // The task is acknowledged only when the upload returns "OK"; both outcomes return
                // here, skipping the badresult log at the end.
                if (result.result == "OK")
                {
                    var res = await BravilorAPIShared.sayRogerAsync(resp.taskId);
                    logger.Info("WhatsUp asked for fullDump. SUCCESS");
                    RunningLock = false;
                    return res.result;
                }
                else
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("WhatsUp asked for Server replied with error: " + result.result);
                    this.RunningLock = false;
                    return response.result;
                }
            }
            else if (resp.soapRequest == "controllerData")
            { //Send static data file
                logger.Info("Controller Data will be sent to the server!");
                try
                {
                    // The acknowledgement results in this branch are not read; only the upload
                    // result is logged.
                    BravilorAPIShared.GeneralResponse result = await BravilorAPI.controllerDataAsync();

                    logger.Debug("ControllerDataResponse was: " + result.result);
                    if (result.result == "OK")
                    {
                        await BravilorAPIShared.sayRogerAsync(resp.taskId);
                        logger.Info("WhatsUp asked for controllerData. SUCCESS");
                    }
                    else
                    {
                        await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                        logger.Info("WhatsUp asked for controllerData. Server replied with error: " + result.result);
                    }
                    result = null;
                }
                catch (Exception exce)
                {
                    var response = await BravilorAPIShared.sayNegativeAsync(resp.taskId);
                    logger.Info("Exception in WhatsUpper 'controllerData':" + exce.Message + "sayNegative resp: " + response.result);

                }
            }
            //Sometimes we get no results at all
            if (resp.badresult != null) { 
                // Reached only by branches that fall through to the end, not by those that
                // returned early.
                logger.Warn("Extra error message in WhatsupResponse: badresult:" + resp.badresult + (resp.result!=null ? (" result: "+ resp.result):""));
            }
            RunningLock = false;
            // Branches that reach here return this fixed string whatever their outcome; success or
            // failure was already sent to the server.
            return "WA last return";
        }
    }
}
