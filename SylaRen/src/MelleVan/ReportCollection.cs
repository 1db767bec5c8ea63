/*
 * Queries one device over SNMP for a set of dictionary OIDs and turns the answers into report rows
 * for the local database. QueryDeviceParseResultIntoLocalDbFormat first requires a ping reply and
 * a passing MAC check. It then deduplicates the dictionary by group priority and resolves
 * placeholder OIDs: a Lexmark scan total is computed from two walks, and a Xerox service index is
 * found by a walk and a GET. After that it sends one GET. ParseDeviceReportsIntoLocalDbFormat maps
 * each answer back to its dictionary entry, trims long values and replaces error answers of
 * counters with a walked sum. The SNMP helpers log failures and return null or partial lists, and
 * a null reports element tells the caller the device was skipped.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using Lextm.SharpSnmpLib;
using System.Threading.Tasks;
using BravilorCommonMethods;
using Easy.Logger;
using Easy.Logger.Interfaces;
using log4net.Util;
using Lextm.SharpSnmpLib.Security;

namespace MelleVan
{
    class ReportCollection
    {
        private IEasyLogger Logger;
        private static int ClassCnt = 0;

        /// <summary>
        /// Builds a readable representation of an OID list for logging.
        /// </summary>
        /// <param name="oidList">OID list.</param>
        /// <returns>Comma separated OID list.</returns>
        private static string FormatOidList(IList<Variable> oidList)
        {
            if (oidList == null || oidList.Count == 0)
            {
                return "<none>";
            }

            try
            {
                var oidStrings = new List<string>(oidList.Count);
                foreach (var oid in oidList)
                {
                    if (oid?.Id == null)
                    {
                        continue;
                    }

                    oidStrings.Add(oid.Id.ToString());
                }

                return oidStrings.Count == 0 ? "<none>" : string.Join(", ", oidStrings);
            }
            catch
            {
                return "<unavailable>";
            }
        }

        public ReportCollection(IEasyLogger logger)
        {
            ClassCnt++;
            this.Logger = logger;
            this.Logger.Debug("I am in ReportCollection!");
            // Blocks the calling thread while Program.DbLock is true, rechecking every 5 seconds,
            // so construction does not finish until the flag clears; an exception during the wait
            // is only logged.
            try
            {
                while (Program.DbLock)
                {
                    Task.Delay(5 * 1000).Wait();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Exception in ReportCollection constructor: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns requiredOidTypes and the device unchanged alongside the reports. Reports is null
        /// whenever the device is skipped: no ping reply, MAC check false or throwing, no OIDs to
        /// send, or an empty GET result. Cancellation is checked between stages and reaches the
        /// caller as OperationCanceledException.
        /// </summary>
        public async Task<(List<oidType> requiredOidTypes, device device, List<report> reports)> QueryDeviceParseResultIntoLocalDbFormat(device devicesItem, List<oidDictionary> oidsFromDictionaryToGet, List<oidType> requiredOidTypes, System.Threading.CancellationToken ct)
        {
            if (!await BravilorAPI.PingHost(devicesItem.ipAddress))
            {
                Logger.Debug("SNMP GET request: machine did not answer to ping. Skipping machine: " + devicesItem.ipAddress);
                return (requiredOidTypes, devicesItem, null);
            }

            ct.ThrowIfCancellationRequested();
            try
            {
                if (!DeviceManagement.CheckMacAddress(devicesItem))
                {
                    return (requiredOidTypes, devicesItem, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Info("MAC SNMP request error: " + ex.Message + " device: " + devicesItem.ipAddress);
                return (requiredOidTypes, devicesItem, null);
            }

            var oidsToSendToDevice = new List<Variable>();
            ct.ThrowIfCancellationRequested();
            // Deduplicates in place, and the same list is later used to map answers back to their
            // entries.
            oidsFromDictionaryToGet = CleanDictionaryListByOidPriority(oidsFromDictionaryToGet);
            // Matches the first %...% token in an OID string, e.g. "%X%" in "1.2.%X%.3".
            var regexObj = new Regex(@"%\w*%");
            // Caches each placeholder token with its resolved index for this call, so a token
            // shared by several entries is looked up on the device once.
            var FoundDeviceIndexes = new Dictionary<string, string>();
            // Maps each substituted OID back to the dictionary OID that held the placeholder;
            // parsing needs this to find the entry.
            var transformedOids = new Dictionary<string, string>();
            // Values computed separately instead of fetched by the GET, keyed by the dictionary
            // OID string.
            var specialReports = new Dictionary<string, string>();
            foreach (var item in oidsFromDictionaryToGet)
            {
                // The Lexmark entry is never sent to the device; its total is stored unless
                // GetLexmarkScan returns null.
                if (item.oid.Equals("%LexmarkScanAll%"))
                {
                    var scanReport = GetLexmarkScan(devicesItem);
                    if (scanReport != null)
                    {
                        specialReports.Add("%LexmarkScanAll%", scanReport.ToString());
                    }
                    continue;
                }
                // Any other entry containing % is treated as a Xerox service placeholder, and
                // unresolved ones are dropped.
                if (item.oid.Contains("%"))
                {
                    var foundOid = SetXeroxServiceIdInOid(devicesItem, regexObj, FoundDeviceIndexes, item);
                    if (foundOid != null)
                    {
                        oidsToSendToDevice.Add(new Variable(new ObjectIdentifier(foundOid)));
                        transformedOids.Add(foundOid, item.oid);
                    }
                    continue;
                }
                if (item.oid != null)
                {
                    oidsToSendToDevice.Add(new Variable(new ObjectIdentifier(item.oid)));
                }
            }

            ct.ThrowIfCancellationRequested();
            // An empty GET list ends the call with null reports, even if a Lexmark scan total was
            // computed.
            if (oidsToSendToDevice.Count < 1)
            {
                Logger.Warn("oidsToSendToDevice is 0!!! " + devicesItem.deviceType.name + " " + devicesItem.macAddress + " " + devicesItem.ipAddress);
                return (requiredOidTypes, devicesItem, null);
            }
            // One combined GET for all OIDs with 21000 passed as the timeout; SnmpGetOids falls
            // back to per-OID GETs if this throws.
            var deviceReport = SnmpGetOids(devicesItem.ipAddress, DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), oidsToSendToDevice, 21000);
            if (deviceReport == null || deviceReport.Count < 1)
            {
                Logger.Warn("ReportCollection first SNMP GET try for device resulted in 0 or null. " + devicesItem.deviceType.name + " " + devicesItem.macAddress + " " + devicesItem.ipAddress + " oids: " + FormatOidList(oidsToSendToDevice));
                return (requiredOidTypes, devicesItem, null);
            }

            var reportsToSave = ParseDeviceReportsIntoLocalDbFormat(devicesItem, oidsFromDictionaryToGet, transformedOids, deviceReport, specialReports);

            return (requiredOidTypes, devicesItem, reportsToSave);
        }

        /// <summary>
        /// Builds one report per returned variable, followed by one per special value; each report
        /// points at the device and gets the current local time.
        /// </summary>
        private List<report> ParseDeviceReportsIntoLocalDbFormat(device devicesItem, List<oidDictionary> oidsFromDictionaryToGet, Dictionary<string, string> transformedOids, IList<Variable> deviceReport, Dictionary<string, string> specialReports)
        {
            var reportsToSave = new List<report>();
            foreach (var reportItem in deviceReport)
            {
                var singleReport = new report { device = devicesItem };
                // Substituted OIDs find their entry through transformedOids and others by exact
                // OID string match; an unmatched answer leaves oidDictionary null.
                if (transformedOids.ContainsKey(reportItem.Id.ToString()))
                {
                    singleReport.oidDictionary = oidsFromDictionaryToGet.FirstOrDefault(o => o.oid == transformedOids[reportItem.Id.ToString()]);
                }
                else
                {
                    singleReport.oidDictionary = oidsFromDictionaryToGet.Where(o => o.oid == reportItem.Id.ToString()).FirstOrDefault();
                }
                string reportValue;
                // An OctetString is decoded as UTF-8 text, and other types use their ToString
                // form.
                if (reportItem.Data.GetType().Equals(typeof(OctetString)))
                {
                    reportValue = ((OctetString)reportItem.Data).ToString(System.Text.Encoding.UTF8);
                }
                else
                {
                    reportValue = reportItem.Data.ToString();
                }
                // Values are capped at 50 characters: a 60-character value keeps its first 50, and
                // the full value is logged.
                if (reportValue.Length > 50 && reportValue.Length > 0)
                {
                    Logger.Warn("Report was too long. device: " + singleReport.device.macAddress + " oidDictionariesId: " + singleReport.oidDictionary.id + " value: " + reportValue);
                    reportValue = reportValue.Substring(0, 50);
                }

                // Error responses of counters are replaced by the sum of a walk on the oid, when that succeeds.
                if (reportValue == "NoSuchInstance" || reportValue == "NoSuchObject" || reportValue == "Null")
                {
                    // The entry found above, so a transformed placeholder OID finds its dictionary
                    // entry too.
                    if (singleReport.oidDictionary.oidType.name == "counter")
                    {
                        int sum = 0;
                        // The walk starts at the OID that answered. On success the sum replaces
                        // the error text, e.g. "150" for walked rows 120 and 30; otherwise the
                        // error text is kept.
                        singleReport.value = WalkAndSumOid(devicesItem.ipAddress, DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), reportItem, out sum) ? sum.ToString() : reportValue;
                    }
                    else
                    {
                        singleReport.value = reportValue;
                    }
                }
                else
                {
                    singleReport.value = reportValue;
                }
                // Local time, not UTC.
                singleReport.queryTime = DateTime.Now;
                reportsToSave.Add(singleReport);
            }

            // A special value finds its entry by the placeholder string itself, such as
            // "%LexmarkScanAll%".
            foreach (var specialReportItem in specialReports)
            {
                var specialReport = new report
                {
                    device = devicesItem,
                    oidDictionary = oidsFromDictionaryToGet.Where(o => o.oid == specialReportItem.Key).FirstOrDefault(),
                    value = specialReportItem.Value,
                    queryTime = DateTime.Now,
                };
                reportsToSave.Add(specialReport);
            }

            return reportsToSave;
        }

        /// <summary>
        /// Walks the subtree below the OID and adds up every value as an int. It returns true with
        /// the total only when the walk returned rows and all of them parse.
        /// </summary>
        private bool WalkAndSumOid(string ipAddress, VersionCode version, Variable oidToWalk, out int sum)
        {
            var walkResult = SnmpWalkOid(ipAddress, version, oidToWalk, 7000);
            if (walkResult == null || walkResult.Count == 0)
            {
                Logger.Debug("Oid walk was necessary. Walk result in 0 element. ip: " + ipAddress + " oid: " + oidToWalk.ToString());
                sum = 0;
                return false;
            }
            int sumOid = 0;
            foreach (var singleResult in walkResult)
            {
                try
                {
                    // One non-integer value, e.g. "n/a", abandons the whole sum with false and sum
                    // 0.
                    sumOid = sumOid + int.Parse(singleResult.Data.ToString());
                }
                catch (Exception ex)
                {
                    Logger.Warn("Oid SUM failed. Not parsable integer. error: " + ex.Message);
                    Logger.Debug("Oid walk failed. ip: " + ipAddress + " oid: " + oidToWalk.ToString());
                    sum = 0;
                    return false;
                }
            }
            sum = sumOid;
            Logger.Debug("Oid walk was necessary. Succeeded.  ip: " + ipAddress + " oid: " + oidToWalk.ToString());
            return true;
        }

        /// <summary>
        /// Sums Lexmark scan counters in two walks. The first picks row indexes whose value is a
        /// key of DeviceSpecifics.LexmarkScanCounters, and the second reads the matching rows of
        /// another column.
        /// </summary>
        private int? GetLexmarkScan(device devicesItem)
        {
            try
            {
                // The row index is the 15th numeric component (index 14) of each returned OID. A
                // null walk result makes Where throw, which the catch turns into null.
                var scanIndexes = SnmpWalkOid(devicesItem.ipAddress, DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), new Variable(new ObjectIdentifier("1.3.6.1.4.1.641.6.4.3.1.1.2")), 7000).Where(w => DeviceSpecifics.LexmarkScanCounters.ContainsKey(w.Data.ToString())).Select(s => s.Id.ToNumerical()[14]).ToList();
                var scanReports = SnmpWalkOid(devicesItem.ipAddress, DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), new Variable(new ObjectIdentifier("1.3.6.1.4.1.641.6.4.3.1.1.4")), 7000).Where(w => scanIndexes.Contains(w.Id.ToNumerical()[14])).ToList();
                int sumOfScan = 0;
                foreach (var item in scanReports)
                {
                    // Unparsable values are skipped instead of failing the total, and no matching
                    // rows give 0, not null.
                    if (int.TryParse(item.Data.ToString(), out int sumScanValue))
                    {
                        sumOfScan = sumOfScan + sumScanValue;
                    }
                }
                return sumOfScan;
            }
            catch (Exception ex)
            {
                Logger.Error("Exception while getting scan value from Lexmark: " + devicesItem.macAddress + " ex: " + ex?.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns item.oid with its first %token% replaced by the device's index for that service,
        /// or null when the token is unknown or any step fails.
        /// </summary>
        private string SetXeroxServiceIdInOid(device devicesItem, Regex regexObj, Dictionary<string, string> FoundDeviceIndexes, oidDictionary item)
        {
            try
            {
                var match = regexObj.Match(item.oid);
                // A token already resolved in this call reuses the cached index without SNMP
                // traffic.
                if (FoundDeviceIndexes.ContainsKey(match.Value))
                {
                    var foundOid = item.oid.Replace(match.Value, FoundDeviceIndexes[match.Value].ToString());
                    Logger.Trace("Service index was set for Xerox service type: " + match.Value + " the created oid was: " + foundOid);
                    return foundOid;
                }

                // The token without its % signs must be a key of
                // DeviceSpecifics.XeroxDeviceServices. The walk takes the first row whose value
                // equals the mapped string and uses its OID's 12th component (index 11) as the row
                // id. A GET on the sibling column plus that id then yields the index, and a
                // missing row throws into the catch.
                if (DeviceSpecifics.XeroxDeviceServices.ContainsKey(match.Value.Replace("%", "")))
                {
                    //find service id number
                    var serviceIdFromList = SnmpWalkOid(devicesItem.ipAddress, DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), new Variable(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.2")), 7000).Where(f => f.Data.ToString() == DeviceSpecifics.XeroxDeviceServices[match.Value.Replace("%", "")]).FirstOrDefault().Id.ToNumerical()[11];
                    //get service index
                    var serviceIndex = SnmpActions.Get(DeviceStatusHelper.GetSnmpVersionOfDevice(devicesItem), devicesItem.ipAddress, "1.3.6.1.2.1.25.3.2.1.1." + serviceIdFromList).FirstOrDefault().Data;

                    // Replace swaps every occurrence of this token, but a second, different token
                    // stays in the OID.
                    var foundOid = item.oid.Replace(match.Value, serviceIndex.ToString());
                    Logger.Trace("Service index was set for Xerox service type: " + match.Value + " the created oid was: " + foundOid);
                    // The index is cached only after success, so a failed lookup is retried by the
                    // next entry with the same token.
                    FoundDeviceIndexes.Add(match.Value, serviceIndex.ToString());
                    return foundOid;
                }
                else
                {
                    Logger.Warn("Service index setting failed for XEROX MFP. Dictionary item did not match with serviceTypes. The oid was: " + item.oid);
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Getting service index for Xerox specific oid failed. Exception: " + ex.Message + " device: " + devicesItem.macAddress + " oid: " + item.oid);
                return null;
            }
        }
        /// <summary>
        /// Mutates and returns the same list. Entries that share a name or an OID with an entry of
        /// a different id compete, and the one whose oidGroup has the higher priority stays; on
        /// equal priority the lower oidGroup id stays.
        /// </summary>
        public static List<oidDictionary> CleanDictionaryListByOidPriority(List<oidDictionary> oidDictList)
        {
            int x = 0;
            while (x < oidDictList.Count)
            {
                // FindIndex returns the first such entry, which may lie before x.
                var duplicateIndex = oidDictList.FindIndex(o => (o.name == oidDictList[x].name || o.oid == oidDictList[x].oid) && o.id != oidDictList[x].id);
                if (duplicateIndex >= 0)
                {
                    // E.g. for two entries with the same name and priorities 2 and 1, the
                    // priority-1 entry is removed; with priorities 1 and 1 and group ids 3 and 5,
                    // the group-5 entry is removed.
                    if (oidDictList[x].oidGroup.priority > oidDictList[duplicateIndex].oidGroup.priority)
                    {
                        oidDictList.RemoveAt(duplicateIndex);
                    }
                    else if (oidDictList[x].oidGroup.priority == oidDictList[duplicateIndex].oidGroup.priority)
                    {
                        if (oidDictList[x].oidGroup.id < oidDictList[duplicateIndex].oidGroup.id)
                        {
                            oidDictList.RemoveAt(duplicateIndex);
                        }
                        else
                        {
                            oidDictList.Remove(oidDictList[x]);
                        }
                    }
                    else
                    {
                        oidDictList.RemoveAt(x);
                    }
                    // Stepping back before the increment makes the loop re-examine the same
                    // position after a removal, but at position 0 it moves on instead.
                    if (x > 0)
                    {
                        x--;
                    }
                }
                x++;
            }
            return oidDictList;
        }
        /// <summary>
        /// Returns the bulk GET result directly, and only when that throws does it rebuild the list
        /// one OID at a time.
        /// </summary>
        private IList<Variable> SnmpGetOids(string ip, VersionCode version, List<Variable> oidList, int timeout)
        {
            IList<Variable> collectedInfo = null;
            try
            {
                return SnmpActions.Get(version, ip, oidList, timeout);
            }
            catch (Exception ex)
            {
                Logger.Trace("SNMP SnmpGetOids exception. Snmp version: " + version.ToString() + " machine: " + ip + " oids: " + FormatOidList(oidList) + " Exception: " + ex.Message);
                collectedInfo = new List<Variable>();
                var failedOidIds = new List<string>();
                foreach (var oidItem in oidList)
                {
                    try
                    {
                        // Each OID gets its own GET without the timeout argument, and the first
                        // returned variable is kept.
                        var snmpResult = SnmpActions.Get(version, ip, oidItem.Id.ToString());
                        collectedInfo.Add(snmpResult.FirstOrDefault());
                    }
                    catch (Exception ex2)
                    {
                        Logger.Trace("Exception while getting oid: " + oidItem.Id.ToString() + " from ip: " + ip + " Snmp version: " + version.ToString() + " exception: " + ex2.Message);
                        // On "error in response" the request variable itself is added, so the OID
                        // still reaches parsing with the data it was built with; other errors add
                        // no entry.
                        if (ex2.Message == "error in response")
                        {
                            collectedInfo.Add(oidItem);
                        }

                        failedOidIds.Add(oidItem?.Id?.ToString());
                    }
                }

                // Null or blank ids are dropped so the summary lists only real OIDs.
                failedOidIds.RemoveAll(x => string.IsNullOrWhiteSpace(x));
                if (failedOidIds.Count > 0)
                {
                    Logger.Warn("SNMP SnmpGetOids fallback summary. machine: " + ip + " Snmp version: " + version.ToString() + " failedOidCount: " + failedOidIds.Count + " failedOids: " + string.Join(", ", failedOidIds));
                }

                if (collectedInfo != null)
                {
                    return collectedInfo;
                }
                return null;
            }
        }

        /// <summary>
        /// Any walk failure is logged at trace level and returned as null, which callers treat as
        /// no rows.
        /// </summary>
        private List<Variable> SnmpWalkOid(string ip, VersionCode version, Variable oid, int timeout)
        {
            try
            {
                return SnmpActions.Walk(version, ip, oid.Id.ToString());
            }
            catch (Exception ex)
            {
                Logger.Trace("SNMP Walk error: " + ex.Message + " machine: " + ip + " Snmp version: " + version.ToString() + " oid: " + oid?.Id?.ToString());
                return null;
            }
        }
    }
}
