/*
 * Collects printer alerts from every monitored device and reports them to a remote server in
 * batches. DoAlertsAsync loads matching devices from the database and calls GetAlertsAsync, which
 * runs a dataflow TransformBlock over the devices. For each device, that block pings it, checks
 * its MAC, optionally fetches Xerox SOAP fault codes and walks the SNMP alert table, then turns
 * the outcome into a list of Alert objects. Devices with nothing to report are recorded by MAC in
 * the errorless collection instead. DoAlertsAsync then groups the per-device lists into batches
 * and posts them through an ActionBlock to SendAlertsAsync, attaching the errorless MACs only to
 * the final batch.
 */
using MelleVan.Properties;
using Easy.Logger;
using Easy.Logger.Interfaces;
using static MelleVan.BravilorAPIShared;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace MelleVan
{
    public class Alerts
    {
        /// <summary>
        /// Static counter that gives each instance its own logger name, e.g. the first instance
        /// logs as "Alerts1" and the second as "Alerts2".
        /// </summary>
        private static int ClassCnt = 0;
        private Easy.Logger.Interfaces.IEasyLogger logger;
        private Easy.Logger.Interfaces.ILogService logService = Easy.Logger.Log4NetService.Instance;
        /// <summary>
        /// Set at the start of DoAlertsAsync and read by every other method and block, so
        /// DoAlertsAsync has to run first for cancellation to reach them.
        /// </summary>
        private CancellationToken ct;
        /// <summary>
        /// One inner list per device that produced alerts. It is rebuilt by each GetAlertsAsync
        /// call and only appended to by that method's single result-reading loop.
        /// </summary>
        private List<List<Alert>> alertsToSend;

        /// <summary>
        /// MACs of devices that answered but reported no alerts. A BlockingCollection is used
        /// because the parallel TransformBlock body adds to it from many tasks at once.
        /// </summary>
        private BlockingCollection<string> errorless;

        public Alerts()
        {
            ClassCnt++;
            logger = logService.GetLogger(this.GetType().Name + ClassCnt.ToString());
            logger.Debug("I am in Alerts!");
        }

        public async Task DoAlertsAsync(CancellationToken cancellationToken)
        {
            ct = cancellationToken;
            Stopwatch watch = Stopwatch.StartNew();
            using (var ctx = new snmpLocalEntities())
            {
                // Loads all device types into the context up front, so that
                // device.deviceType.name, read later in the transform block, is already available
                // on each device.
                ctx.deviceTypes.Load();

                //Get our current devices
                long monitoredStatus = (long)DeviceStatus.Monitored;
                // Bitwise test: a device matches whenever the Monitored bit is set, whatever other
                // status bits it has. Rows with an empty IP address are skipped.
                List<device> devsList = await ctx.devices.Where(d => (d.status & monitoredStatus) == monitoredStatus && d.ipAddress != "")
                    .ToListAsync();

                await GetAlertsAsync(devsList);

                //Create an ActionBlock to send requests to the server concurrently.
                var SendAlertsToServerBlock = new ActionBlock<Func<Task>>(
                    async (action) =>
                    {
                        // Exceptions are caught per action, so one failed send is logged and the
                        // block keeps processing the remaining batches.
                        try { await action(); }
                        catch (Exception e)
                        {
                            logger.Error($"Exception in Alerts Action block, while sending to server {e.Message} stack: {e.ToString()}");
                        }
                    },
                    new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = Squirrel.Default.MaximumNumberOfParallelAlertsRequests, CancellationToken = ct });

                int paralellDevices = 100;
                // Batches hold up to 100 device lists. For example, 250 lists give 250/100+1 = 3
                // iterations covering items 0–99, 100–199 and 200–249. Exactly 200 lists also give
                // 3 iterations, and the last one carries no alerts but still delivers the
                // errorless list.
                int iterations = (alertsToSend.Count / paralellDevices) + 1;
                for (int i = 0; i < iterations; i++)
                {
                    if (ct.IsCancellationRequested) { break; }
                    // Every batch except the last is sent with an empty errorless array, so the
                    // errorless MACs reach the server only once.
                    if (i != iterations - 1)
                    {
                        var alertsList = alertsToSend.Skip(i * paralellDevices).Take(paralellDevices).SelectMany(x => x).ToList();
                        await SendAlertsToServerBlock.SendAsync(async () =>
                            await SendAlertsAsync(alertsList, new string[0]));
                    }
                    else
                    {
                        var alertsList = alertsToSend.Skip(i * paralellDevices).Take(paralellDevices).SelectMany(x => x).ToList();
                        await SendAlertsToServerBlock.SendAsync(async () =>
                            await SendAlertsAsync(alertsList, errorless.ToArray()));
                    }
                }
                // Complete followed by awaiting Completion makes sure every queued send has
                // finished before the context is disposed and the timing is logged.
                SendAlertsToServerBlock.Complete();
                await SendAlertsToServerBlock.Completion;
            }
            watch.Stop();
            Process proc = Process.GetCurrentProcess();
            logger.Trace($"Current memory usage is: {proc.PrivateMemorySize64.ToString()} Elasped time in Alerts: {watch.ElapsedMilliseconds}ms");
            proc.Dispose();
        }

        private async Task GetAlertsAsync(List<device> devsList)
        {
            // Both result collections are replaced on every call, so results from an earlier run
            // never carry over.
            alertsToSend = new List<List<Alert>>();
            errorless = new BlockingCollection<string>();

            // Up to 200 devices are handled at once. Each device yields either null (nothing to
            // send) or a list of alerts, and nulls are dropped by ProcessResultsAsync.
            var GetAlertsTaskBlock = new TransformBlock<device, List<Alert>>(async (device) =>
            {
                // The setting is a ';'-separated list of fragments matched case-insensitively
                // against the device type name. For example, a setting of "abc;xyz" matches a type
                // named "ABC-500".
                bool doXeroxSoapAlertCollection = Squirrel.Default.EnableXeroxSoapAlertCollection &&
                                (Squirrel.Default.XeroxSoapAlertDeviceTypes.Split(';').Any(a => device.deviceType.name.ToLower().Contains(a.ToLower())));

                var (errCode, devAlertResp, VersaLinkErrors) = await GetAlertsFromDeviceAsync(device, doXeroxSoapAlertCollection);
                try
                {
                    // A non-null response means the SNMP walk succeeded. An empty walk counts as
                    // errorless, unless SOAP collection is on and the SOAP lookup returned null or
                    // some codes. In that case it falls through to CreateAlerts so those SOAP
                    // codes can still be reported.
                    if (devAlertResp != null)
                    {
                        if (devAlertResp.Count.Equals(0))
                        {
                            if (doXeroxSoapAlertCollection && VersaLinkErrors != null && VersaLinkErrors.Count == 0)
                            {
                                //Make notice it s ok and move on to the next device
                                errorless.Add(device.macAddress);
                                return null;
                            }
                            else if (doXeroxSoapAlertCollection)
                            {
                                //Continue and add versalink errors to the output. Fallthrough
                            }
                            else
                            {
                                //Make notice it s ok and move on to the next device
                                errorless.Add(device.macAddress);
                                return null;

                            }

                        }
                    }
                    else if (errCode > AlertsRequestErrorCodes.OtherException && devAlertResp == null) //Error response recieved from ping or MAC gathering
                    {
                        // CreateErrorAlerts returns null for codes that have no entry in
                        // ErrorAlertStrings.
                        var resultList = CreateErrorAlerts(device.macAddress, errCode, this.logger);

                        if (VersaLinkErrors != null && VersaLinkErrors.Count > 0)
                        {
                            resultList.AddRange(CreateAlerts(device.macAddress, null, VersaLinkErrors, this.logger));
                        }
                        return resultList;
                    }
                    else if (errCode == AlertsRequestErrorCodes.None || errCode == AlertsRequestErrorCodes.OtherException)
                    {
                        if (devAlertResp == null)
                        {
                            return null;
                        }
                    }
                    // Reached with a non-empty walk result, or an empty one when SOAP collection
                    // is on, and merges both sources.
                    return CreateAlerts(device.macAddress, devAlertResp, VersaLinkErrors, this.logger);

                }
                catch (Exception e) //Other errors caused during parsing.
                {
                    logger.Warn($"Exception in AlertsBlock. {e.Message}{(e.InnerException == null ? "" : "Inner exception: " + e.InnerException.Message)}");
                    return null;
                }
            }, new ExecutionDataflowBlockOptions { MaxDegreeOfParallelism = 200, CancellationToken = ct });

            async Task ProcessResultsAsync()
            {
                // OutputAvailableAsync returns false only once the block is completed and its
                // output is drained, so this loop reads every result and then ends.
                while (await GetAlertsTaskBlock.OutputAvailableAsync())
                {
                    var deviceAlerts = GetAlertsTaskBlock.Receive();
                    if (deviceAlerts != null)
                        alertsToSend.Add(deviceAlerts);
                }
            }

            // Started before any device is posted, so outputs are drained while the block is still
            // running.
            var ResultProcessorTask = ProcessResultsAsync();

            foreach (var device in devsList)
            {
                // An early return here leaves the block uncompleted, and alertsToSend holds only
                // the lists collected so far.
                if (ct.IsCancellationRequested) { logger.Trace("Alerts canceled"); return; }

                //send device to the next TransformBlock for processing
                await GetAlertsTaskBlock.SendAsync(device);
            }
            logger.Trace("GetAlertsTaskBlock sent all the tasks to the TaskBlock");

            // Signal completion
            GetAlertsTaskBlock.Complete();
            logger.Trace("GetAlertsTaskBlock Complete called.");

            // Wait for completion
            await GetAlertsTaskBlock.Completion;
            // Awaited after Completion so every output is already in alertsToSend before the
            // counts are logged.
            await ResultProcessorTask;
            logger.Info($"GetAlertsTaskBlock Completed for {devsList.Count} devices. Got alerts from {alertsToSend.Count} devices. Errorless: {errorless.Count}");


        }

        private async Task SendAlertsAsync(List<Alert> alerts, string[] errorless)
        {
            try
            {
                // The payload carries three members: password, alerts and errorless. It is
                // serialized by PostBRAVILORGetJson and posted to the "alertReport" endpoint.
                dynamic apiPostObj = new System.Dynamic.ExpandoObject();

                apiPostObj.password = BravilorAPIShared.AuthObj;
                apiPostObj.alerts = alerts;
                apiPostObj.errorless = errorless;

                GeneralResponse result = await BravilorAPIShared
                    .PostBRAVILORGetJson<GeneralResponse>(
                    "alertReport",
                    apiPostObj)
                    .ConfigureAwait(false);

                // Any result other than "OK" is only logged, and the batch is not retried.
                if (result.result != "OK")
                {
                    logger.Warn($"Sending Alerts to server resulted in result: {result.result}" +
                        $"{(result.error != null ? " error: " + result.error : "")}" +
                        $"{(result.badresult != null ? " badresult: " + result.badresult : "")}");
                }
                else
                {
                    logger.Trace($"Alerts sent to server.");
                }
            }
            catch (Exception e)
            {
                // Exceptions are swallowed here, so a failed post never faults the ActionBlock.
                logger.Warn($"Exception while sending Alerts to server. {e.Message}");
            }
        }

        /// <summary>
        /// Returns an error code, the raw SNMP alert variables and the SOAP fault codes. The
        /// variable list is non-null only when the walk succeeds. The SOAP list can be set even
        /// when the walk later fails.
        /// </summary>
        private async Task<(AlertsRequestErrorCodes, List<Variable>, List<string>)> GetAlertsFromDeviceAsync(device d, bool doXeroxSoapAlertCollection)
        {
            List<string> VersaLinkErrorList = null;

            List<Variable> devAlertResp = new List<Variable>();
            if (ct.IsCancellationRequested) { logger.Trace("Alerts canceled"); return (AlertsRequestErrorCodes.Canceled, null, VersaLinkErrorList); }
            try
            {
                #region Retry Pinging
                //ping device 2 times then give reults
                bool pingSuccessfull = false;
                // A device is marked unreachable only after two failed pings. The ping result is
                // read synchronously with .Result.
                for (int i = 0; i < 2; i++) //attempt to pingtwice to make sure it isnt a random delay
                {
                    ct.ThrowIfCancellationRequested();
                    pingSuccessfull = BravilorAPI.PingHost(d.ipAddress).Result;
                    if (pingSuccessfull)
                        break;
                }
                if (!pingSuccessfull)
                {
                    ct.ThrowIfCancellationRequested();
                    logger.Debug($"SNMP GET request: machine did not answer to ping. Skipping machine: {d.ipAddress}");
                    return (AlertsRequestErrorCodes.PingTimeout, null, VersaLinkErrorList);
                }
                #endregion
                ct.ThrowIfCancellationRequested();

                bool MacCheck = DeviceManagement.CheckMacAddress(d); //takes <15ms
                if (!MacCheck)
                {
                    logger.Info($"MAC mismatch! {d.ipAddress} MAC in db was: {d.macAddress}");
                    return (AlertsRequestErrorCodes.MacMismatch, null, VersaLinkErrorList);
                }
            }
            catch (Exception e)
            {
                //Create a device alert entry: unable to get MAC address.
                //Return early.
                logger.Info($"MAC SNMP request error: {e.Message} device: {d.ipAddress}");
                return (AlertsRequestErrorCodes.MacSnmpRequestTimeout, null, VersaLinkErrorList);
            }

            #region Error Parse
            if (ct.IsCancellationRequested) { logger.Trace("Alerts canceled"); return (AlertsRequestErrorCodes.Canceled, null, VersaLinkErrorList); }

            if (doXeroxSoapAlertCollection)
            {

                // Fetched before the SNMP walk, so the SOAP codes are returned even when the walk
                // times out or throws.
                VersaLinkErrorList =
                    await XeroxSoapDeviceFaults.GetXeroxErrorCodes(d.ipAddress);//doesnt accept cancel token
            }

            devAlertResp = new List<Variable>();
            try
            {
                // Walks the Printer MIB alert table entry (prtAlertEntry). Each variable returned
                // is one column value of one alert row.
                devAlertResp = SnmpActions.Walk(
                DeviceStatusHelper.GetSnmpVersionOfDevice(d),
                d.ipAddress,
                "1.3.6.1.2.1.43.18.1.1");

                return (AlertsRequestErrorCodes.None, devAlertResp, VersaLinkErrorList);
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException e) //Error: Timeout
            {
                logger.Warn($"Exception while walking device error-table. Exception: {e.Message}{d.ipAddress} - {d.macAddress}");
                return (AlertsRequestErrorCodes.AlertsTableTimeout, null, VersaLinkErrorList);
            }
            catch (Exception e)
            {
                logger.Warn($"Exception while walking device error-table. Exception: {e.Message}{d.ipAddress} - {d.macAddress}");
                return (AlertsRequestErrorCodes.OtherException, null, VersaLinkErrorList);
            }
            #endregion
        }

        /// <summary>
        /// Covers four error codes, and PingTimeout and MacMismatch share the same text. Any other
        /// code makes CreateErrorAlerts return null.
        /// </summary>
        private Dictionary<int, string> ErrorAlertStrings = new Dictionary<int, string>()
        {
            {(int)AlertsRequestErrorCodes.PingTimeout, "A nyomtató nem érhető el."},
            {(int)AlertsRequestErrorCodes.MacMismatch, "A nyomtató nem érhető el."},
            {(int)AlertsRequestErrorCodes.MacSnmpRequestTimeout, "SNMP időtúllépés (1)"},
            {(int)AlertsRequestErrorCodes.AlertsTableTimeout, "SNMP időtúllépés (2)"}
        };

        private List<Alert> CreateErrorAlerts(string mac, AlertsRequestErrorCodes code, IEasyLogger logger)
        {
            if (!ErrorAlertStrings.ContainsKey((int)code))
            {
                logger.Error($"Error: AlertsRequestErrorCode {code} not in ErrorAlertStrings");
                return null;
            }
            Alert a = new Alert()
            {
                macAddress = mac,
                severityLevel = 0,
                trainingLevel = 0,
                alertGroup = 0,
                alertGroupIndex = 0,
                alertLocation = 0,
                alertDescription = ErrorAlertStrings[((int)code)],
            };
            // PingTimeout and MacMismatch both map to code "0", while the two SNMP timeouts map to
            // "to1" and "to2" so they can be told apart.
            if (code == AlertsRequestErrorCodes.PingTimeout || code == AlertsRequestErrorCodes.MacMismatch)
            {
                a.alertCode = "0";
            }
            else if (code == AlertsRequestErrorCodes.MacSnmpRequestTimeout)
            {
                a.alertCode = "to1";
            }
            else if (code == AlertsRequestErrorCodes.AlertsTableTimeout)
            {
                a.alertCode = "to2";
            }
            return (new List<Alert> { a });
        }

        private List<Alert> CreateAlerts(string mac, List<Variable> devAlertResp, List<string> VersaLinkErrors, IEasyLogger logger)
        {
            try
            {
                //Setup to merge packets: put them intro a dictionary by their group index
                //Then add them again all to one a list.
                Dictionary<uint, Alert> newAlerts = new Dictionary<uint, Alert>();
                if (devAlertResp != null)
                {
                    foreach (var v in devAlertResp)
                    {
                        // OID layout is 1.3.6.1.2.1.43.18.1.1.column.deviceIndex.alertIndex. For
                        // example, 1.3.6.1.2.1.43.18.1.1.8.1.5 gives field 8 and group index 5, so
                        // all columns of alert row 5 merge into one Alert.
                        var alertGroupIndex = v.Id.ToNumerical()[12]; //this field is unique for each alert
                        var field = v.Id.ToNumerical()[10];
                        if (newAlerts.ContainsKey(alertGroupIndex))
                        {
                            newAlerts[alertGroupIndex].SetPropertyFromSnmpResponse(field, v.Data);
                        }
                        else
                        {
                            Alert newAlert = new Alert() { macAddress = mac };
                            newAlert.SetPropertyFromSnmpResponse(field, v.Data);
                            newAlerts.Add(alertGroupIndex, newAlert);
                        }
                    }
                }
                var finalList = newAlerts.Values.ToList();
                if (VersaLinkErrors != null)
                    foreach (var VersalinkErrorCode in VersaLinkErrors)
                    {

                        // A SOAP code is added only when no SNMP-derived alert description already
                        // contains it, which avoids reporting the same fault twice.
                        if (!(finalList.Any(a => a.alertDescription.Contains(VersalinkErrorCode))))
                        {
                            // Known codes get their description from the lookup table. Unknown
                            // codes use the raw code as their description.
                            if (XeroxSoapDeviceFaults.VersalinkErrorCodes.TryGetValue(VersalinkErrorCode, out string desc))
                            {
                                finalList.Add(new Alert()
                                {
                                    alertCode = VersalinkErrorCode,
                                    alertDescription = desc,
                                    macAddress = mac,
                                    severityLevel = 0,
                                    trainingLevel = 0,
                                    alertGroup = 0,
                                    alertGroupIndex = 0,
                                    alertLocation = 0,
                                });
                            }
                            else
                            {
                                finalList.Add(new Alert()
                                {
                                    alertCode = VersalinkErrorCode,
                                    alertDescription = VersalinkErrorCode,
                                    macAddress = mac,
                                    severityLevel = 0,
                                    trainingLevel = 0,
                                    alertGroup = 0,
                                    alertGroupIndex = 0,
                                    alertLocation = 0,
                                });
                            }
                        }
                    }
                return finalList;
            }
            catch (Exception e) //Other errors caused during parsing.
            {
                // Any parse failure discards all alerts for this device, and the caller receives
                // null.
                logger.Warn($"Exception while parsing alerts! message: {e.Message}");
                return null;
            }
        }
    }
}
