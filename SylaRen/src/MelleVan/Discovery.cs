/*
 * Finds SNMP agents on the network, decides whether each one is a printer, and records them as
 * device rows in a local Entity Framework context. The devices come from a broadcast, from a
 * configured list of IP ranges, or from one address added by hand. Each agent found goes through
 * ParseAgent. ParseAgent reads its MAC address, fixes clashing IP or MAC records, creates the
 * device and device type rows, and queues printers in devToGetList. That list is then sent to
 * BravilorAPI.getDevicesAsync, and its reply adds groups, dictionaries, types and licenses before
 * SaveChanges. After a save, listeners and the pipe server are told on a background queue, and
 * printers without a serial get one.
 */
using Easy.Logger;
using Easy.Logger.Interfaces;
using IPAddressTools;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace MelleVan
{
    public class Discovery
    {
        /// <summary>
        /// Binding lists over the context's Local views, so an Add or Remove on them is tracked by
        /// snmpe and written by the next SaveChanges, or undone by RejectChanges.
        /// </summary>
        private BindingList<device> localDevsList;
        private BindingList<deviceType> localDevTypeList;
        private BindingList<oidGroup> localOidGroupsList;
        private BindingList<oidDictionary> localOidDictionariesList;
        private BindingList<oidType> localOidTypesList;
        /// <summary>
        /// Gathers the server request entries queued by ParseAgent and DiscoverAsync; it is only
        /// cleared in AddSingleDeviceAsync after its server call.
        /// </summary>
        private readonly List<BravilorAPI.Device> devToGetList = new List<BravilorAPI.Device>();
        private ILogService logService = Log4NetService.Instance;
        private snmpLocalEntities snmpe;
        private IEasyLogger logger;
        private CancellationTokenSource cts;
        private List<AgentFoundEventArgs> foundAgents = new List<AgentFoundEventArgs>();
        /// <summary>
        /// Counts constructed instances so each instance gets its own logger name, e.g. the third
        /// one logs as "Discovery3".
        /// </summary>
        private static int ClassCnt;
        private List<AgentFoundEventArgs> AgentV2List;
        private List<AgentFoundEventArgs> AgentV1List;
        /// <summary>
        /// Static, so handlers attached here hear the saves of every instance; raised only from the
        /// queued work in FireLocalDbSavedEvent.
        /// </summary>
        public static event LocalDbEvents.LocalDbSavedHandler LocDbEvent;

        /// <summary>
        /// With no source given, a private one is made; a passed-in source is shared, so cancelling
        /// it here or there stops both users.
        /// </summary>
        public Discovery(CancellationTokenSource canctoksource = null)
        {
            ClassCnt++;
            this.logger = logService.GetLogger(GetType().Name + ClassCnt.ToString());
            logger.Debug("I am in Discovery!");
            if(canctoksource == null)
            {
                cts = new CancellationTokenSource();
            }
            else
            {
                cts = canctoksource;
            }

            // Loading runs in the constructor, so every public method can use snmpe and the local
            // lists, unless loading failed and the token was cancelled.
            LoadAllDbStaffForBigDiscovery();
        }
        private void LoadAllDbStaffForBigDiscovery()
        {
            try
            {
                // Each set is loaded before its Local view is wrapped; Local only holds entities
                // already tracked, so without Load the lists would start empty.
                snmpe = new snmpLocalEntities();
                snmpe.devices.Load();
                snmpe.deviceTypes.Load();
                snmpe.oidDictionaries.Load();
                snmpe.oidGroups.Load();
                snmpe.oidTypes.Load();
                this.localDevsList = snmpe.devices.Local.ToBindingList();
                this.localDevTypeList = snmpe.deviceTypes.Local.ToBindingList();
                this.localOidDictionariesList = snmpe.oidDictionaries.Local.ToBindingList();
                this.localOidGroupsList = snmpe.oidGroups.Local.ToBindingList();
                this.localOidTypesList = snmpe.oidTypes.Local.ToBindingList();
            }
            catch (System.Exception)
            {
                logger.Error("LocalDB missing. Please restart the program. If the problem persists, please reinstall the program or replace the LocalDB!");
                // Cancelling makes the next ThrowIfCancellationRequested in any public method
                // throw, so the instance can no longer be used.
                cts.Cancel();
            }
        }
        /// <summary>
        /// Returns null when the host does not answer a ping or neither SNMP version answers a read
        /// of sysDescr; otherwise returns the agent on port 161 with the first returned variable
        /// and the version that answered.
        /// </summary>
        private async Task<Tuple <AgentFoundEventArgs,VersionCode>> TryIp(string ip)
        {

            cts.Token.ThrowIfCancellationRequested();
            if (!await BravilorAPI.PingHost(ip))
            {
                return null;
            }

            IList<Variable> variables = null;
            // v2 is tried first. v1 is tried only when v2 threw, because variables stays null only in that
            // case.
            VersionCode v_curr = VersionCode.V2;
            cts.Token.ThrowIfCancellationRequested();
            try
            {
                variables = SnmpActions.Get(v_curr, ip, "1.3.6.1.2.1.1.1.0");
            }
            catch (Exception ex)
            {
                logger.Trace("TryIp of device: not an SNMP v2 device, or error at: " + ip + ". Exception: " + ex.Message);
            }
            cts.Token.ThrowIfCancellationRequested();
            if (variables == null)
            {
                v_curr = VersionCode.V1;
                try
                {
                    variables = SnmpActions.Get(v_curr, ip, "1.3.6.1.2.1.1.1.0");
                }
                catch (Exception ex)
                {
                    logger.Trace("TryIp of device: not an SNMP v1 device, or Error at: " + ip + ". Exception: " + ex.Message);
                    return null;
                }
            }

            // The endpoint is built with the standard SNMP agent port 161, whatever port answered,
            // so later requests through e.Agent go there.
            AgentFoundEventArgs result = new AgentFoundEventArgs(new IPEndPoint(IPAddress.Parse(ip),161), variables.FirstOrDefault());
            return new Tuple<AgentFoundEventArgs, VersionCode>(result,v_curr);
        }
        /// <summary>
        /// Tries the address twice, then maps ParseAgent's result code to a message for the user;
        /// only an "OK" result talks to the server, and then the pending rows are saved or rolled
        /// back as one unit.
        /// </summary>
        public async Task<string> AddSingleDeviceAsync(string ip)
        {

            var tmp = await TryIp(ip);
            if(tmp == null)
            {
                logger.Info("AddSingleDeviceAsync ping result was null. Trying again...");
                tmp = await TryIp(ip);
            }
            if (tmp == null)
            {

                logger.Info("AddSingleDeviceAsync ping result was null.");
                return "A megadott címen nincs elérhető eszköz, vagy nem kompatibilis a rendszerrel!";
            }

            AgentFoundEventArgs e = tmp.Item1;

            VersionCode v_curr = tmp.Item2;

            string parseSingleRes = ParseAgent(e, v_curr);

            logger.Debug("AddingSingleDeviceAsync ParseAgentREsult: " + e.Variable.ToString() + " at " + e.Agent.Address.ToString());
            // A MAC failure returns before any save, and ParseAgent changes nothing in the lists
            // on that path.
            if (parseSingleRes == "MAC ERROR")
            {
                return "A(z) " + ip + " címen található eszköz nem kompatibilis a rendszerrel, vagy MAC cím lekérési időtúllépés történt.";
            }
           
            // For the IP UPDATE, NOT A PRINTER, ALREADY IN DB and TIMEOUT results, the pending
            // changes are saved with no server call, so cleared or reassigned IP addresses are
            // kept.
            if(parseSingleRes == "IP UPDATE")
            {
                cts.Token.ThrowIfCancellationRequested();
                snmpe.SaveChanges();
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                logger.Debug("LocalDB changes saved!");
                return "A(z) " + ip + " címen található eszköz IP címe frissítésre került az adatbázisban.";
            }
            if (parseSingleRes == "NOT A PRINTER")
            {
                cts.Token.ThrowIfCancellationRequested();
                snmpe.SaveChanges();
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                return "A(z) " + ip + " címen található eszköz nem nyomtató, vagy nem kompatibilis a rendszerrel.";
            }
            if (parseSingleRes == "ALREADY IN DB")
            {
                cts.Token.ThrowIfCancellationRequested();
                snmpe.SaveChanges();
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                return "A(z) " + ip + " címen található eszköz már szerepel az adatbázisban. Ha nem látható az eszközök között, akkor az eszköz nem kompatibilis a rendszerrel.";
            }
            if (parseSingleRes == "TIMEOUT")
            {
                cts.Token.ThrowIfCancellationRequested();
                snmpe.SaveChanges();
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                return "A(z) " + ip + " címen található eszköznél hálózati hiba lépett fel. Próbálja újra felvenni az eszközt.";
            }
            if (parseSingleRes == "OK")
            {
                //workaround for the OfflineMode mode
                BravilorAPI.GetDevicesResponse res = null ;
                if (!Properties.Squirrel.Default.OfflineMode)
                {
                    res = await BravilorAPI.getDevicesAsync(devToGetList);
                }
                // Cleared whatever the reply, so entries queued for this device are not sent again
                // by a later call.
                devToGetList.Clear();
                // && binds tighter than ||, so this reads (res != null && res.result == "OK") ||
                // OfflineMode; offline, res stays null and the device is saved with no server
                // data.
                if (res != null && res.result == "OK" || Properties.Squirrel.Default.OfflineMode)
                {
                    if (!Properties.Squirrel.Default.OfflineMode)
                    {
                        ProcessGetDevResponse(res);
                    }
                    cts.Token.ThrowIfCancellationRequested();
                    snmpe.SaveChanges();
                    logger.Info("Device Added manually to the Database!");
                    // Picks printers that have an IP but no serial, e.g. the row just added, and
                    // asks them for their serial after the save.
                    var rq = localDevsList.Where(item => ((item.serial == null || item.serial == "") && item.ipAddress != "" && item.isPrinter == 1)).ToList();
                    await DeviceManagement.GetDevSerials(rq, cts.Token);
                    FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                    logger.Debug("LocalDB changes saved!");
                    return "OK";
                }
                else
                {
                    try
                    {
                        // Rolls back the device and type rows ParseAgent added, so a failed server
                        // call leaves nothing pending for a later SaveChanges.
                        RejectChanges(snmpe);
                    }
                    catch(Exception e1)
                    {
                        logger.Warn("RejectChanges exception: " + e1.Message);
                        return "Programhiba történt: RC01";
                    }
                    logger.Info("Manual Device Adding failed due to server error!");
                    logger.Warn("getDevices did not succeed. Error response was: " + res?.result + " " + res?.badresult);
                    return "Az eszközt szerver kommunikációs hiba miatt nem sikerült felvenni az adatbázisba.";

                }
            }
            return "ERROR!";
        }

        /// <summary>
        /// Applies a successful getDevices reply to the local lists. Groups are added first,
        /// because the connections loop looks groups up by id and First() throws when an id or
        /// device type name is not found.
        /// </summary>
        private void ProcessGetDevResponse(BravilorAPI.GetDevicesResponse res)
        {
            logger.Debug("getDevices respnse is OK");
            BravilorAPI.AddIdListToLocalDB<oidGroup>(res.groups, localOidGroupsList);
            // The MIB registry is loaded from the "modules" folder and used to turn each
            // dictionary OID without a "%" into numeric form through BravilorAPI.TranslateOid.
            var mr = new Lextm.SharpSnmpLib.Mib.ReloadableObjectRegistry("modules");
            foreach (var item in res.dictionary)
            {
                if (!item.oid.Contains("%"))
                {
                    item.oid = BravilorAPI.TranslateOid(item.oid, mr).ToString();
                }
            }
            BravilorAPI.AddIdListToLocalDB<oidDictionary>(res.dictionary, localOidDictionariesList);
            BravilorAPI.AddIdListToLocalDB<oidType>(res.types, localOidTypesList);
            if (res.connections != null && res.connections.Count > 0)
            {
                foreach (var item in res.connections)
                {
                    foreach (int groId in item.groupIds)
                    {
                        localDevTypeList.Where(d => d.name == item.name).First().oidGroups.Add(localOidGroupsList.Where(o => o.id == groId).First());

                    }

                }
            }

            if (res.deviceLicenses != null)
            {
                foreach (KeyValuePair<string,BravilorAPI.DeviceInfo> licenseDictElement in res.deviceLicenses)
                {
                    // License keys are compared with the MAC with its dashes removed, e.g.
                    // "00-1B-2C-3D-4E-5F" matches the key "001B2C3D4E5F".
                    if (localDevsList.Where(w => w.macAddress.Replace("-", string.Empty).Equals(licenseDictElement.Key)).Count() > 0)
                    {
                        device rowToAlterLicense = localDevsList.Where(w => w.macAddress.Replace("-", string.Empty).Equals(licenseDictElement.Key)).First();
                        DeviceStatus tmpStatus = (DeviceStatus)rowToAlterLicense.status;
                        rowToAlterLicense.licenseText = licenseDictElement.Value.licenseTypesName;
                        // Only the Monitored bit changes: a license status of 1 sets it, any other
                        // value clears it, and every other flag in status is kept.
                        rowToAlterLicense.status = (licenseDictElement.Value.status == 1) ? (int)(tmpStatus | DeviceStatus.Monitored) : (int)(tmpStatus & ~DeviceStatus.Monitored);
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per address inside the ActionBlock, so up to 500 run at once; List&lt;T&gt; is
        /// not thread-safe, so each add locks its target list.
        /// </summary>
        private async Task TryIPtoListAsync(string ip)
        {
            cts.Token.ThrowIfCancellationRequested();
            var tmp = await TryIp(ip);
            if (tmp != null)
            {
                if (tmp.Item2 == VersionCode.V1)
                {
                    lock (AgentV1List)
                        AgentV1List.Add(tmp.Item1);
                }
                else
                {
                    lock (AgentV2List)
                        AgentV2List.Add(tmp.Item1);
                }
            }
        }

        /// <summary>
        /// Runs the discovery type set in settings: 1 is broadcast and 2 is IP ranges. It then
        /// sends the queued devices to the server (when not offline), saves, and returns the device
        /// count or a message. DiscoveryRunning is set back to false on each return path.
        /// </summary>
        public async Task<string> DiscoverAsync()
        {
            cts.Token.ThrowIfCancellationRequested();
            Program.serviceStatus.DiscoveryRunning = true;

            if (Properties.Squirrel.Default.discoveryType == 1)
            {
                try
                {
                    try
                    {
                        await DiscoverWithBroadcastAsync(IPAddress.Parse(Properties.Squirrel.Default.broadcastAddress));
                    }
                    catch (System.OperationCanceledException)
                    {
                        // The rethrown cancellation is caught by the outer handler below, so a
                        // cancelled broadcast run returns the broadcast error message and does not
                        // throw.
                        logger.Debug("DiscoveryAsync call to Discover was cancelled");
                        Program.serviceStatus.DiscoveryRunning = false;
                        throw;
                    }
                }
                catch (Exception ex)
                {

                    logger.Warn("Exception in Discovery: " + ex.Message);
                    Program.serviceStatus.DiscoveryRunning = false;
                    return "Hiba történt a felderítés során. Ellenőrizze a broadcast címet!";
                }
            }
            if (Properties.Squirrel.Default.discoveryType == 2)
            {
                try
                {
                    logger.Trace("Starting DiscoveryAsync - the IpRange way");
                    // Fresh lists for each run, so agents from an earlier run are not parsed
                    // again.
                    AgentV2List = new List<AgentFoundEventArgs>();
                    AgentV1List = new List<AgentFoundEventArgs>();
                    // ipRange holds entries separated by ';', each a single address or
                    // "start-end"; empty entries are dropped.
                    string[] ipRangeArr = Properties.Squirrel.Default.ipRange.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    RangeFinder rf = new RangeFinder();

                    var TryIpAction = new Func<string, Task>( async (string ip) =>
                    {
                        cts.Token.ThrowIfCancellationRequested();
                        await TryIPtoListAsync(ip);
                    });
                    var ExecutionPipelineOptions = new ExecutionDataflowBlockOptions
                    {
                        MaxDegreeOfParallelism = 500,
                        BoundedCapacity = 500,
                        CancellationToken = cts.Token
                    };
                    var TryIpTaskBlock = new ActionBlock<string>(TryIpAction, ExecutionPipelineOptions);

                    foreach (string ip in ipRangeArr)
                    {
                        if (ip.Contains("-"))
                        {
                            string[] tmp = ip.Split(new char[] { '-' });

                            foreach (var ipFromList in rf.GetIPRange(IPAddress.Parse(tmp[0].Trim()), IPAddress.Parse(tmp[1].Trim())).ToList())
                            {
                                if (!ipFromList.EndsWith(".255"))
                                {
                                    cts.Token.ThrowIfCancellationRequested();
                                    await TryIpTaskBlock.SendAsync(ipFromList);
                                }
                            }
                        }
                        else
                        {
                            cts.Token.ThrowIfCancellationRequested();
                            await TryIpTaskBlock.SendAsync(ip);
                        }
                    }
                    // Complete stops further input; awaiting Completion waits until every queued
                    // TryIp is done, so both agent lists are final before parsing.
                    TryIpTaskBlock.Complete();
                    await TryIpTaskBlock.Completion;
                    cts.Token.ThrowIfCancellationRequested();
                    // Agents are parsed one at a time, v2 first, since ParseAgent changes the
                    // shared lists and devToGetList with no locking.
                    this.ParseAgents(AgentV2List, VersionCode.V2);
                    this.ParseAgents(AgentV1List, VersionCode.V1);
                    // foundAgents is only filled by the broadcast handler; clearing it keeps an
                    // earlier broadcast's agents out of later runs.
                    foundAgents.Clear();
                }
                catch (Exception ex)
                {
                    logger.Debug("Exception in Discover:" + ex.Message);
                    Program.serviceStatus.DiscoveryRunning = false;
                    return "Hiba történt!";
                }

            }
            // Runs only when discovery queued something and the app is online; otherwise flow goes
            // straight to the final save below.
            if (!Properties.Squirrel.Default.OfflineMode && devToGetList.Count != 0)
            {
                if (!cts.Token.IsCancellationRequested)
                {
                    // Adds printers whose IP was cleared by ParseAgent, so the server hears about
                    // them too, with an empty ipAddress.
                    foreach (var dev in localDevsList.Where(d => (d.ipAddress == "" && d.isPrinter == 1)).ToList())
                    {
                        devToGetList.Add(new BravilorAPI.Device { name = dev.deviceType.name, macAddress = dev.macAddress, ipAddress = dev.ipAddress, dateInsert = dev.dateInsert, requestDictionary = false });
                    }
                    logger.Info("getDevices request will receive " + devToGetList.Count.ToString() + " devices.");
                    BravilorAPI.GetDevicesResponse res = await BravilorAPI.getDevicesAsync(devToGetList);
                    // Captured before the result is checked; this count, including the cleared-IP
                    // printers, becomes the return value on success.
                    int devCnt = devToGetList.Count;
                    logger.Info("getDevicesAsync response was: " + res.result + ". ");

                    // Cancellation after the server reply ends the run with an exception before
                    // anything from the reply is applied.
                    if (cts.Token.IsCancellationRequested)
                    {
                        try
                        {
                            Program.serviceStatus.DiscoveryRunning = false;
                            cts.Token.ThrowIfCancellationRequested();
                        }
                        catch(Exception)
                        {
                            Program.serviceStatus.DiscoveryRunning = false;
                            throw;
                        }
                        
                    }
                    if (res.result == "OK")
                    {
                        this.ProcessGetDevResponse(res);
                        cts.Token.ThrowIfCancellationRequested();
                        int saved;
                        try
                        {
                            saved = snmpe.SaveChanges();

                        }
                        catch (Exception ex2)
                        {
                            logger.Error("Error while saving Discovery changes: " + ex2?.ToString());
                            Program.serviceStatus.DiscoveryRunning = false;
                            return "Mentési hiba a felderítés során!";
                        }
                        // A successful save that wrote nothing returns the error message and skips
                        // the serial lookup.
                        if(saved > 0)
                        {
                            FireLocalDbSavedEvent(this, "LocalDB changes saved!");

                            logger.Info("LocalDB saved " + saved.ToString() + "changes.");
                            // The running flag is cleared before the serial lookup, which can
                            // still be waited on afterwards.
                            Program.serviceStatus.DiscoveryRunning = false;
                            var rq = localDevsList.Where(item => ((item.serial == null || item.serial == "") && item.ipAddress != "" && item.isPrinter == 1)).ToList();
                            await DeviceManagement.GetDevSerials(rq, cts.Token);
                            FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                            return devCnt.ToString();
                        }
                        Program.serviceStatus.DiscoveryRunning = false;
                        return "Hiba történt!";
                    }
                    else
                    {
                        logger.Warn("getDevices did not succeed. Error response was: " + res.result);
                        // The server refused, so every pending add and change from this run is
                        // rolled back before returning.
                        RejectChanges(snmpe);
                        Program.serviceStatus.DiscoveryRunning = false;
                        return "Hiba történt a felderítés során.";
                    }
                }
            }
            // Reached offline, when nothing was queued, when cancelled before the server call
            // (this line then throws), or for any other discovery type.
            cts.Token.ThrowIfCancellationRequested();
            int devSaved = snmpe.SaveChanges();
            logger.Debug("Discovery ended. LocalDB saved " + devSaved.ToString() + " changes.");
            if(devSaved > 0)
            {
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
                var rq = localDevsList.Where(item => ((item.serial == null || item.serial == "") && item.ipAddress != "" && item.isPrinter == 1)).ToList();
                await DeviceManagement.GetDevSerials(rq, cts.Token);
                FireLocalDbSavedEvent(this, "LocalDB changes saved!");
            }
            
            Program.serviceStatus.DiscoveryRunning = false;
            // Returns the count of queued devices, not the number of rows saved; with none queued
            // it returns the "no new device" message.
            return (devToGetList.Count > 0) ? (devToGetList.Count.ToString()) : ("Nem találtunk új eszközt!");
        }

        /// <summary>
        /// Raises LocDbEvent and sends a "LocalDbSaved" pipe message with the text serialized as
        /// JSON. Both happen on QueuedTask's queue after a blocking 5 second wait, so the caller is
        /// never held up.
        /// </summary>
        public static void FireLocalDbSavedEvent(object sender, string str)
        {
            QueuedTask.Queue(() => {
                Task.Delay(5000).Wait();
                var ev = new LocalDbEvents.LocalDBSaved();
                ev.message = str;
                LocDbEvent?.Invoke(sender, ev);
                ev = null;
                Program.PipeServerOfService.SendMessageAsync(JsonConvert.SerializeObject(new PiperMessage { Task = "LocalDbSaved", Data = str }));
            });
       }

        /// <summary>
        /// Broadcasts an SNMP query with the configured community, v2 then v1, and parses the
        /// agents gathered by Discoverer_AgentFound after each round.
        /// </summary>
        private async Task DiscoverWithBroadcastAsync(IPAddress broadcastAddress)
        {
            cts.Token.ThrowIfCancellationRequested();
            Discoverer discoverer = new Discoverer();
            
            discoverer.AgentFound += Discoverer_AgentFound;

            cts.Token.ThrowIfCancellationRequested();
            logger.Debug("v2 discovery " + broadcastAddress?.ToString());
            discoverer.Discover(VersionCode.V2, new IPEndPoint(broadcastAddress, 161), new OctetString(Properties.Squirrel.Default.community), 24000);

            cts.Token.ThrowIfCancellationRequested();
            // After Discover returns, one more second passes before the agents are parsed, so late
            // replies can still reach the handler.
            await Task.Delay(1000);
            this.ParseAgents(foundAgents, VersionCode.V2);
            // A new list replaces the parsed one, so the v1 round parses only agents that answered
            // the v1 broadcast.
            foundAgents = new List<AgentFoundEventArgs>();
            cts.Token.ThrowIfCancellationRequested();
            logger.Debug("v1 discovery " + broadcastAddress?.ToString());
            discoverer.Discover(VersionCode.V1, new IPEndPoint(broadcastAddress, 161), new OctetString(Properties.Squirrel.Default.community), 24000);

            cts.Token.ThrowIfCancellationRequested();
            await Task.Delay(1000);
            this.ParseAgents(foundAgents, VersionCode.V1);
           
        }

        /// <summary>
        /// Null entries are skipped; the counter only numbers the trace lines, and the result codes
        /// from ParseAgent are not used.
        /// </summary>
        private void ParseAgents(List<AgentFoundEventArgs> list, VersionCode v)
        {
            int i = 0;
            foreach (AgentFoundEventArgs e in list)
            {
                cts.Token.ThrowIfCancellationRequested();
                i++;
                if (e != null)
                {
                    logger.Trace(i.ToString() + ". iteration START: " + e.Agent.ToString() + e.Variable.ToString());
                    this.ParseAgent(e, v);
                    logger.Trace(i.ToString() + ". iteration END: " + e.Agent.ToString() + e.Variable.ToString());
                }
            }
        }

        /// <summary>
        /// Sends GetNext on the Printer-MIB subtree (1.3.6.1.2.1.43), up to SnmpRetry times with
        /// SnmpTimeout seconds per try. It returns true as soon as an answer's OID lies inside that
        /// subtree.
        /// </summary>
        private bool IsPrinter(IPEndPoint ipEndPoint, VersionCode v)
        {

            var request = new GetNextRequestMessage(
                0,
                v,
                new OctetString(Properties.Squirrel.Default.community),
                new List<Variable> { new Variable( new ObjectIdentifier("1.3.6.1.2.1.43"))}
                );
            ISnmpMessage reply = null;
            int i = 0;
            // A reply whose OID is outside the subtree does not end the loop; it uses up one
            // attempt and the request is sent again until SnmpRetry is reached.
            while (i < Properties.Squirrel.Default.SnmpRetry)
            {

                try
                {
                    ++i;
                    reply = request.GetResponse(Properties.Squirrel.Default.SnmpTimeout*1000, ipEndPoint);
                    // "1.3.6.1.2.1.43" is 14 characters, so a longer OID with that prefix, e.g.
                    // "1.3.6.1.2.1.43.5.1.1.1.1", is an object under the printer subtree; an agent
                    // without it answers with the next OID after the subtree.
                    if (reply.Variables().Single().Id.ToString().StartsWith("1.3.6.1.2.1.43") && reply.Variables().Single().Id.ToString().Length > 14)
                    {
                        logger.Trace(ipEndPoint.Address.ToString() + "is a printer");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(String.Format("Attempt {0} failed for IsPrinter. IP: {1}: {2}", i, ipEndPoint.Address.ToString(), ex.Message));
                    // Only a failure on the last attempt throws; earlier failures just log and try
                    // again.
                    if (i >= Properties.Squirrel.Default.SnmpRetry)
                    {
                        throw Lextm.SharpSnmpLib.OperationException.Create("IsPrinter SNMPGETNEXT error.", ipEndPoint.Address);

                    }
                    
                }

            }
            
            if(reply.Pdu().ErrorStatus.ToInt32() != 0)
            logger.Warn("Error in IsPrinter at ip: " + ipEndPoint.Address.ToString() +" response: "+ reply.ToString());

            logger.Trace(ipEndPoint.Address.ToString() + " is NOT a printer");
            return false;
        }

        /// <summary>
        /// Called by the Discoverer for each answering agent; a null Variable means the agent
        /// announced SNMP v3 only.
        /// </summary>
        private void Discoverer_AgentFound(object sender, AgentFoundEventArgs e)
        {
            logger.Debug(e.Agent?.ToString() + " announces " + (e.Variable == null ? "it supports v3" : e.Variable.Data.ToString()));
            foundAgents.Add(e);
        }

        /// <summary>
        /// Parses one agent and returns a code: "MAC ERROR", "IP UPDATE", "TIMEOUT", "NOT A
        /// PRINTER", "OK" or "ALREADY IN DB". It only changes the in-memory lists and devToGetList;
        /// callers save or roll back.
        /// </summary>
        private string ParseAgent(AgentFoundEventArgs e, VersionCode v)
        {
            logger.Trace("ParseAgent START: " + e.Agent.Address.ToString());
            var ct = cts.Token;
            ct.ThrowIfCancellationRequested();
            string mac = null;
            
            //Step 1: Try to get MAC address

            try
            {
                logger.Trace ("Getting MAC address.");

                mac = DeviceManagement.GetMacAddressFromDevice(v, e.Agent.Address.ToString());
            }
            catch (ErrorException ex) when (ex.Body.ToString().Contains("status: 16;") || ex.ToString().Contains("GenError"))
            {
                logger.Error("MAC SNMP BULK-GET request AuthorizationError or GenError. Will try to downgrade to SNMP v1. Ip: " + e.Agent.Address?.ToString() + " Snmp version: " + (v == VersionCode.V2 ? 2 : 1).ToString());
                logger.Error(ex);
                logger.Error(ex.Body);
                logger.Error(ex.Data);
                v = VersionCode.V1;

                try
                {
                    mac = DeviceManagement.GetMacAddressFromDevice(v, e.Agent.Address.ToString());
                }catch(System.Exception ex2)
                {
                    logger.Info("MAC SNMP request error: downgrading v2 to v1 because of AuthorizationError had no success." + ex2?.ToString() + " Skipping machine: " + e.Agent.Address.ToString() + " " +e.Variable.Data.ToString());
                    logger.Trace("ParseAgent END: " + e.Agent.Address.ToString());
                    return "MAC ERROR";
                }

            }
            catch (System.Exception ex)
            {
                logger.Info("MAC SNMP request error: " + ex?.ToString() + " "+ ex.Message +" Version: " + v.ToString() +" Skipping machine: " + e.Agent.Address.ToString() + " " + e.Variable.Data.ToString());
                logger.Trace("ParseAgent END: " + e.Agent.Address.ToString());
                return "MAC ERROR";
            }
            if (mac == null || mac == "")
            {
                logger.Info("MAC SNMP request error: the MAC answer was empty. " +" Version: " + v.ToString() + " Skipping address: " + e.Agent.Address.ToString() +" " + e.Variable.Data.ToString());
                logger.Trace("ParseAgent END: " + e.Agent.Address.ToString());
                return "MAC ERROR";
            }
            logger.Trace("End of getting MAC address: " + mac);
            long macError = (long)DeviceStatus.MacError;
            var recordWIthSameIpDiffMac = localDevsList.Where(d => (d.ipAddress == e.Agent.Address.ToString() && d.macAddress != mac) || (d.ipAddress != e.Agent.Address.ToString() && d.macAddress == mac) || (d.status & macError) == macError).ToList();  //list instead of enum to be able to count them

            ct.ThrowIfCancellationRequested();
            if (recordWIthSameIpDiffMac.Count > 0)
            {
                if (recordWIthSameIpDiffMac.Any(a => a.ipAddress == e.Agent.Address.ToString()))
                {
                    logger.Info("ParseAgent: ipUpdate needed - removing ip from previous machine");
                }
                foreach (device dev in recordWIthSameIpDiffMac)
                {
                    // Every matched row loses its IP and its MacError flag first; the row with
                    // this MAC gets the new address back just below.
                    dev.ipAddress = ""; //discard the record which told this machine was formerly printer (because of old ip address)
                    if ((dev.status & macError) == macError)
                    {
                        dev.status = (int)dev.status & ~(int)DeviceStatus.MacError;                      
                    }
                }

                // When this MAC already has a row, the device only moved: that row takes the new
                // IP, a printer is queued for the server, and no new row is made.
                if (recordWIthSameIpDiffMac.Any(m => m.macAddress == mac))
                {
                    device recForLog = recordWIthSameIpDiffMac.Where(i => i.macAddress == mac).FirstOrDefault();
                    recordWIthSameIpDiffMac.Where(i => i.macAddress == mac).FirstOrDefault().ipAddress = e.Agent.Address.ToString();
                    logger.Info("ParseAgent: ipUpdate assigning " + e.Agent.Address.ToString() + " to " + mac);

                    if (recForLog.isPrinter == 1)
                    {
                        devToGetList.Add(new BravilorAPI.Device { name = recForLog.deviceType.name, macAddress = recForLog.macAddress, ipAddress = recForLog.ipAddress, dateInsert = recForLog.dateInsert, requestDictionary = false });
                    }
                    return "IP UPDATE";
                }
            }
            logger.Trace(mac + " and " + e.Agent.Address.ToString() + " is in the database:" +localDevsList.Any(m => (m.macAddress == mac && m.ipAddress == e.Agent.Address.ToString())));
            // Reached when no row has this MAC and IP together, e.g. a new MAC, or an old row
            // whose IP was cleared above without a matching MAC.
            if (!localDevsList.Any(m => (m.macAddress == mac) && m.ipAddress == e.Agent.Address.ToString()))  //not found the mac (device class does not compare status)
            {
                string devName;
                deviceType existingDevType;
                // Matches a sysDescr that has ';', '/' or ',' or one of the listed words, ignoring
                // case; such text is not used as the type name as it stands.
                Regex rgx = new Regex(@"[;\/,]|(?:epson)|(?:hp)|(?:kyocera){1,}", RegexOptions.IgnoreCase);
                if (rgx.Match(e.Variable.Data.ToString()).Success)
                {
                    IList<Variable> res = null;
                    try
                    {
                        logger.Trace("Getting devname for alternative oid.");
                        // Reads the host-resources device description (hrDeviceDescr.1) and uses
                        // it as the name, then looks for a type with exactly that name.
                        res = SnmpActions.Get(v, e.Agent.Address.ToString(), "1.3.6.1.2.1.25.3.2.1.3.1");
                        devName = res.FirstOrDefault().Data.ToString();
                        existingDevType = localDevTypeList.Where(d => d.name == devName).DefaultIfEmpty(null).First();
                        logger.Trace("Getting devname from alternative OID success.");
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Alternative devname OID SNMP request error: " + ex.Message + " " + e.Agent.Address.ToString() + " " + e.Variable.Data.ToString());
                        // On failure the first type whose name starts the sysDescr text is used,
                        // and the full sysDescr becomes the name.
                        existingDevType = localDevTypeList.Where(d => e.Variable.Data.ToString().StartsWith(d.name)).DefaultIfEmpty(null).First();
                        devName = e.Variable.Data.ToString();
                    }

                }
                else
                {
                    // Here the whole sysDescr must equal a type name exactly for an existing type
                    // to be reused.
                    existingDevType = localDevTypeList.Where(d => e.Variable.Data.ToString().Equals(d.name)).DefaultIfEmpty(null).First();
                    devName = e.Variable.Data.ToString();
                    logger.Trace("Regex found no special chars in devname, so it it is probably good!");
                }

                device newdevice = new device
                {
                    macAddress = mac,
                    ipAddress = e.Agent.Address.ToString(),
                    dateInsert = DateTime.Now
                };

                if (existingDevType != null)
                {
                    logger.Trace("Device type already known - setting that.");
                    newdevice.deviceType = existingDevType;   //mar (link betüjel) letezik
                }
                else
                {
                    logger.Trace("Creating new device type entry.");
                    deviceType foundDeviceType = new deviceType();
                    foundDeviceType.name = devName;
                    if (v == VersionCode.V2)
                    {
                        foundDeviceType.snmpVersion = 2;
                    }
                    else
                    {
                        foundDeviceType.snmpVersion = 1;
                    }

                    //uj device type dictionary-be
                    localDevTypeList.Add(foundDeviceType);
                    newdevice.deviceType = foundDeviceType;
                }
                // The printer check comes after the type is picked, so a new type added to
                // localDevTypeList has to be dropped again on timeout.
                bool isPrinterBool = false;
                try
                {
                    isPrinterBool = this.IsPrinter(e.Agent, v);
                }
                catch (Exception timeout)
                {
                    logger.Debug("IsPrinter call failed. ParseAgent will skip the device for this time. Reason: " + timeout.Message);
                    logger.Trace("ParseAgent END: " + e.Agent.Address.ToString() + ". TIMEOUT at isPrinter check.");
                    // A timeout returns before the device is added. A new type made above is
                    // dropped too, so it is not saved without its device and its dictionary is
                    // still asked for when the printer answers.
                    if (existingDevType == null)
                        localDevTypeList.Remove(newdevice.deviceType);
                    return "TIMEOUT";
                }
                if (!isPrinterBool)
                {
                    // A non-printer row is still kept with status 0, so later runs see its MAC and
                    // IP and return "ALREADY IN DB" without probing it again.
                    newdevice.isPrinter = 0;
                    newdevice.status = 0;
                    
                    localDevsList.Add(newdevice);  //uj device listaba
                    logger.Trace("ParseAgent END: " + e.Agent.Address.ToString() + " is NOT a printer. Added to LocalDB.");
                    return "NOT A PRINTER";
                }

                
                newdevice.isPrinter = 1;
                // A v2 printer gets Monitored and SnmpV2Device; a v1 printer, including one
                // downgraded above, gets Monitored only.
                newdevice.status = (long)((v == VersionCode.V2) ? DeviceStatus.Monitored | DeviceStatus.SnmpV2Device : DeviceStatus.Monitored);
                localDevsList.Add(newdevice);

                BravilorAPI.Device serverAddDevice = new BravilorAPI.Device();
                serverAddDevice.name = devName;
                serverAddDevice.macAddress = mac;
                serverAddDevice.ipAddress = e.Agent.Address.ToString();
                serverAddDevice.dateInsert = DateTime.Now;
                // The server is asked for the OID dictionary only when the type was created in
                // this call.
                if (existingDevType != null)
                {
                    serverAddDevice.requestDictionary = false;
                }
                else
                {
                    serverAddDevice.requestDictionary = true;
                }


                devToGetList.Add(serverAddDevice);

                logger.Trace("ParseAgent END: " + e.Agent.Address.ToString() + " IS a printer. Added to LocalDB(in memory only yet) and SNMP request.");

                return "OK";
            }
            logger.Trace("ParseAgent END: " + e.Agent.Address.ToString() + " is already in the LocalDB. There was nothing to do.");
            return "ALREADY IN DB";
        }

        /// <summary>
        /// Returns the first OctetString that converts to a 6-byte, non-zero physical address,
        /// formatted as upper-case hex pairs joined by '-', e.g. "00-1B-2C-3D-4E-5F". Returns ""
        /// when none does; values that fail to convert are skipped.
        /// </summary>
        public static string ParseMacResponse(List <Variable> res)
        {
            string result = "";
            
            foreach (Variable var in res)
            {
                if (var.Data.TypeCode == SnmpType.OctetString)
                {
                    OctetString opStr = (OctetString)var.Data;
                    PhysicalAddress physAddr;
                    try
                    {
                        physAddr = opStr.ToPhysicalAddress();
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                    byte[] bytes = physAddr.GetAddressBytes();
                    if (bytes.Length == 6 && physAddr.ToString() != "000000000000")
                    {
                        result = string.Join("-", bytes.Select(b => b.ToString("X2")));
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Undoes every pending change tracked by snmpR; entries in other states are left as they
        /// are.
        /// </summary>
        public void RejectChanges(snmpLocalEntities snmpR)
        {
            foreach (System.Data.Entity.Infrastructure.DbEntityEntry entry in snmpR.ChangeTracker.Entries())
            {
                switch (entry.State)
                {
                    case EntityState.Added:
                        entry.State = EntityState.Detached;
                        break;
                    case EntityState.Deleted:
                    case EntityState.Modified:
                        // The original values are copied back before Unchanged, so Deleted and
                        // Modified entries return to their loaded state. Added entries are
                        // detached, so they are not inserted by a later SaveChanges.
                        entry.CurrentValues.SetValues(entry.OriginalValues);
                        entry.State = EntityState.Unchanged;
                        break;
                }
            }
        }
    }//class
}
