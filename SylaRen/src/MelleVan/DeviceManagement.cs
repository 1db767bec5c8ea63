/*
 * Keeps the locally stored network devices in step with the devices on the network and with the
 * remote API. Each method opens its own snmpLocalEntities context and saves its own changes.
 * Deleting and toggling also call the remote API, and the toggle changes the local row only after
 * the server says "OK". Serial collection runs the SNMP queries in parallel through a dataflow
 * block, then writes the results in one batch. MAC checking reads the MAC over SNMP and can
 * downgrade a device from SNMP v2 to v1, storing that in its status flags. Most methods log
 * failures and return a string, bool or zero, but CheckMacAddress rethrows.
 */
using Easy.Logger;
using Easy.Logger.Interfaces;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace MelleVan
{
    internal static class DeviceManagement
    {
        private static readonly ILogService logService = Log4NetService.Instance;
        private static readonly IEasyLogger logger = logService.GetLogger("DeviceManagement");

        /// <summary>
        /// Removes the device with this MAC and its schedules and reports in one SaveChanges. When
        /// locally is false it also asks the server to delete it. Every exception is caught, so the
        /// caller always gets a string: "OK" or an error message.
        /// </summary>
        public static async Task<string> DeleteDevice(string mac, bool locally = true)
        {
            try
            {
                using (snmpLocalEntities snmpe = new snmpLocalEntities())
                {
                    // SingleOrDefault throws if two rows share the MAC, and later field access
                    // throws if none match; both end in the catch's general error message.
                    device devToRemove = snmpe.devices.SingleOrDefault(d => d.macAddress.Equals(mac));

                    Task<BravilorAPIShared.GeneralResponse> res = null;

                    if (!locally)
                    {
                        // The remote delete starts here but is only awaited after the local save,
                        // so the network call overlaps the database work. If it faults, the await
                        // rethrows after the local rows are already gone, and the catch returns
                        // the general error message.
                        res = BravilorAPI.deleteDeviceAsync(devToRemove.macAddress);
                    }

                    // Schedules and reports that point at the device id are removed in the same
                    // save as the device, so none of them is left pointing at a deleted id.
                    List<schedule> schRem = snmpe.schedules.Where(s => s.devicesId.Equals(devToRemove.id)).ToList();
                    List<report> repRem = snmpe.reports.Where(r => r.devicesId.Equals(devToRemove.id)).ToList();

                    snmpe.schedules.RemoveRange(schRem);
                    snmpe.reports.RemoveRange(repRem);
                    snmpe.devices.Remove(devToRemove);

                    snmpe.SaveChanges();
                    // Listeners are told only after SaveChanges has succeeded.
                    Discovery.FireLocalDbSavedEvent("DeviceManagement", "DeviceDeleted");

                    if (!locally)
                    {
                        var response = await res;

                        // A server answer of "Device not found" also counts as success, because
                        // the server then holds no such device.
                        if (response.result == "OK" || response.result == "Error! Device not found!")
                        {
                            return "OK";
                        }
                        else
                        {
                            // Any other server answer gives a non-OK message, and the local
                            // deletion is not undone.
                            return ("Eszköz törlési hiba a szerveren. Csak a helyi eszköz rekord lett törölve. A szerver felületén törölhető az eszköz.");
                        }
                    }
                    else
                    {
                        return "OK";
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn("Exception while DeleteDevice: " + ex);
                return "Eszköz törlési hiba";
            }
        }

        /// <summary>
        /// Flips the Monitored flag. It sends the server the desired new state, which is the
        /// negation of the current flag, and changes and saves the local status only when the
        /// server replies "OK". Otherwise it returns the server's error text, or the exception
        /// message if something throws.
        /// </summary>
        public static async Task<string> ToggleDevice(string mac)
        {
            using (snmpLocalEntities snmpT = new snmpLocalEntities())
            {
                try
                {
                    device devToToggle = snmpT.devices.SingleOrDefault(d => d.macAddress.Equals(mac));
                    DeviceStatus deviceStatus = (DeviceStatus)devToToggle.status;

                    var res = await BravilorAPI.toggleDeviceAsync(devToToggle.macAddress, !deviceStatus.HasFlag(DeviceStatus.Monitored));

                    if (res.result == "OK")
                    {
                        // If Monitored is set the bit is cleared with & ~; otherwise it is OR-ed
                        // in. The |= also assigns, but the result assigned is the same value.
                        devToToggle.status = deviceStatus.HasFlag(DeviceStatus.Monitored) ?
                            devToToggle.status & ~(long)DeviceStatus.Monitored :
                            devToToggle.status |= (long)DeviceStatus.Monitored;

                        snmpT.SaveChanges();
                        Discovery.FireLocalDbSavedEvent("DeviceManagement", "DeviceToggled");
                        logger.Debug("toggleDevice response was: " + res.result);
                        return "OK";
                    }
                    else
                    {
                        logger.Warn("toggleDevice response was error: " + res.result);
                        return res.error;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception while ToggleDevice: " + ex);
                    return (ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs GetDeviceSerial for every device through a TransformBlock, up to 200 at a time,
        /// while a background task drains the results. It then completes the block, waits for both
        /// the block and the drain task, and saves the devices that got serials in one batch.
        /// Complete must be called, or OutputAvailableAsync never returns false and the awaits
        /// below never finish.
        /// </summary>
        public static async Task GetDevSerials(List<device> devices, CancellationToken cancellationToken)
        {
            // Only the drain task adds to this list, and it is read only after that task has been
            // awaited, so it needs no lock.
            List<device> devicesWithSerial = new List<device>();
            // The SNMP call inside is blocking, so the parallelism comes from the block running up
            // to 200 items at once. The token also cancels the block itself.
            var getSerialsTaskBlock = new TransformBlock<device, device>(async device =>
            {
                return GetDeviceSerial(device);
            },
            new ExecutionDataflowBlockOptions() { MaxDegreeOfParallelism = 200, CancellationToken = cancellationToken });

            var ResultProcessorTask = Task.Run(async () =>
            {
                // OutputAvailableAsync returns false once the block has completed and its output
                // is empty. Null results mark failed lookups and are dropped.
                while (await getSerialsTaskBlock.OutputAvailableAsync())
                {
                    var res = getSerialsTaskBlock.Receive();
                    if (res != null) devicesWithSerial.Add(res);
                }
            });

            foreach (var d in devices)
            {
                // On cancellation the method returns without completing the block or saving
                // anything, and any serials already gathered are discarded.
                if (cancellationToken.IsCancellationRequested)
                {
                    logger.Trace("Discovery canceled");
                    return;
                }
                // With the default unbounded capacity the block accepts each device at once, so
                // SendAsync does not wait for processing.
                await getSerialsTaskBlock.SendAsync(d);
            }
            logger.Trace("GetSerialsTaskBlock sent all the tasks to the TaskBlock");
            getSerialsTaskBlock.Complete();
            logger.Trace("GetSerialsTaskBlock Complete called.");
            // The block is awaited before the drain task, so every output has been produced before
            // the loop can see the end.
            await getSerialsTaskBlock.Completion;
            await ResultProcessorTask;
            logger.Trace("GetSerialsTaskBlock Completed for " + devices.Count + " devices. Got serials from " + devicesWithSerial.Count + " devices.");

            using (snmpLocalEntities snmpDS = new snmpLocalEntities())
            {
                // The return value is the count reported by AddOrUpdateEntities, and it is logged
                // only when positive.
                int serialsSaved = BravilorAPI.AddOrUpdateEntities<device>(devicesWithSerial, snmpDS.devices, snmpDS);
                if (serialsSaved > 0)
                {
                    logger.Info("Serials saved in devices table: " + serialsSaved);
                }
            }
        }

        /// <summary>
        /// Finds the "prtGeneralSerialNumber" OIDs in the device type's oid groups, lets the
        /// priority cleanup prune them, and queries the first one over SNMP with the device's
        /// version. It returns the same device object with serial set, or null on any failure,
        /// which GetDevSerials treats as "skip".
        /// </summary>
        private static device GetDeviceSerial(device item)
        {
            // Each call owns its own context and disposes it in finally, so the concurrent calls
            // from the dataflow block share no context.
            snmpLocalEntities snmp = new snmpLocalEntities();
            IList<Variable> resultSnmp = null;
            try
            {
                // First throws when the type row is missing; the catch turns that into null.
                deviceType devType = snmp.deviceTypes.Where(og => og.id.Equals(item.deviceTypesId)).First();
                List<long> oidG = devType.oidGroups.Select(d => d.id).ToList();

                if (oidG != null && oidG.Count == 0)
                {
                    logger.Warn("!!NO oidGroups for deviceType : " + item.deviceTypesId);
                    return null;
                }

                var oids = snmp.oidDictionaries.Where(o => (o.name == "prtGeneralSerialNumber") && oidG.Contains(o.oidGroup.id)).ToList();

                ReportCollection.CleanDictionaryListByOidPriority(oids);

                // If the pruned list is empty there is nothing to query.
                if (oids == null || oids.Count < 1) return null;

                string oid = oids.FirstOrDefault().oid;
                if (oid == null) return null;

                resultSnmp = SnmpActions.Get(DeviceStatusHelper.GetSnmpVersionOfDevice(item), item.ipAddress, oid);
                // Empty data leaves serial unchanged, yet the device is still returned, so
                // GetDevSerials still passes it to the save.
                if (resultSnmp.FirstOrDefault().Data.ToString().Length > 0)
                {
                    string serialText = resultSnmp.FirstOrDefault().Data.ToString();
                    // The text form of the SNMP result is compared, and these two exception values
                    // mean the agent has no serial for the OID.
                    if (serialText == "NoSuchInstance" || serialText == "NoSuchObject")
                    {
                        logger.Warn("Device reports NoSuchInstance. DevSerial thrown away. Device: " + item.macAddress + " oid: " + resultSnmp.FirstOrDefault().Id);
                        return null;
                    }

                    item.serial = resultSnmp.FirstOrDefault().Data.ToString();
                }

                logger.Trace("Getting serial number for " + item.ipAddress + ". Result: " + resultSnmp.FirstOrDefault().Data.ToString());

                return item;
            }
            catch (Exception ex)
            {
                logger.Warn("Getting serial error: " + ex + ex.Message + " machine: " + item.macAddress);
                return null;
            }
            finally
            {
                snmp.Dispose();
            }
        }

        /// <summary>
        /// Groups the devices by MAC, and in each group of n rows removes n-1 and keeps one. It
        /// returns the number of changes SaveChanges reports, or 0 on an exception.
        /// </summary>
        public static int RemoveDuplicateDevices()
        {
            using (var context = new snmpLocalEntities())
            {
                try
                {
                    var duplicatesGrouped = context.devices.GroupBy(x => x.macAddress).Where(g => g.Count() > 1).ToList();

                    foreach (var duplicates in duplicatesGrouped)
                    {
                        // Rows are sorted by isPrinter and then status, both descending, and the
                        // first n-1 are removed, so the lowest-sorted row survives. Example: two
                        // rows with isPrinter true and false. The true row sorts first and is
                        // removed; the false row is kept.
                        var duplicatesToRemove = duplicates.OrderByDescending(o => o.isPrinter).ThenByDescending(t => t.status).Take(duplicates.Count() - 1);
                        context.devices.RemoveRange(duplicatesToRemove);
                    }

                    return context.SaveChanges();
                }
                catch (Exception ex)
                {
                    logger.Warn("Exception while RemoveDuplicateDevices: " + ex);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Sets the SnmpV2Device flag on every device whose type's snmpVersion is not 1, including
        /// values such as 0 or 3. It never clears the flag. It returns true after saving, or false
        /// if anything throws.
        /// </summary>
        public static bool WriteDevTypeSnmpVersionToDeviceStatus()
        {
            using (var context = new snmpLocalEntities())
            {
                try
                {
                    foreach (var dev in context.devices)
                    {
                        if (dev.deviceType.snmpVersion != 1)
                            dev.status = (int)((DeviceStatus)dev.status | DeviceStatus.SnmpV2Device);
                    }

                    context.SaveChanges();
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Warn("WriteDevTypeSnmpVersionToDeviceStatus: " + ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the MAC at the device's IP with the SNMP version from its flags and compares it
        /// with the stored MAC. For a v2 device, a null MAC, a timeout or a "status: 16;" error
        /// triggers a v1 retry. If that retry runs without throwing, the flag is cleared in this
        /// object and in the database. For a v1 device the same failures propagate.
        /// </summary>
        public static bool CheckMacAddress(device device)
        {
            var ds = (DeviceStatus)device.status;
            bool downgrade = false;
            string mac = null;
            try
            {

                mac = GetMacAddressFromDevice(ds.HasFlag(DeviceStatus.SnmpV2Device) ? VersionCode.V2 : VersionCode.V1, device.ipAddress);

                if (mac == null)
                {
                    // This throw is inside the try, so the final catch logs it and rethrows it to
                    // the caller.
                    if (!ds.HasFlag(DeviceStatus.SnmpV2Device))
                        throw new Exception("SNMP MacResponse was null!");
                    else
                        downgrade = true;
                }
            }
            catch (Lextm.SharpSnmpLib.Messaging.TimeoutException)
            {
                logger.Info("MAC SNMP request timeout exception. Snmp version: " + (ds.HasFlag(DeviceStatus.SnmpV2Device) ? 2 : 1) + " " + device.ipAddress);
                downgrade = true;
                if (!ds.HasFlag(DeviceStatus.SnmpV2Device)) throw;
            }
            catch (Lextm.SharpSnmpLib.Messaging.ErrorException ex)
            {
                logger.Info("MAC SNMP request other exception. " + ex + " ip: " + device.ipAddress + " Snmp version: " + (ds.HasFlag(DeviceStatus.SnmpV2Device) ? 2 : 1));
                if (ex.Body.ToString().Contains("status: 16;"))
                {
                    logger.Error("MAC SNMP request AuthorizationError. ip: " + device.ipAddress + " Snmp version: " + (ds.HasFlag(DeviceStatus.SnmpV2Device) ? 2 : 1));
                    downgrade = true;
                }
                // A v2 device with an ErrorException other than status 16 is neither downgraded
                // nor rethrown. The MAC then stays null and the method returns false, unless the
                // stored MAC is also null.
                if (!ds.HasFlag(DeviceStatus.SnmpV2Device)) throw;
            }
            catch (Exception ex)
            {
                logger.Info("MAC SNMP request other exception.  ex: " + ex + " ip: " + device.ipAddress + " Snmp version: " + (ds.HasFlag(DeviceStatus.SnmpV2Device) ? 2 : 1));
                throw;
            }

            if (downgrade)
            {
                // try again with snmp v1
                try
                {
                    // The downgrade is saved whenever this v1 query returns without throwing,
                    // whatever MAC it yields. The comparison below then decides the result.
                    mac = GetMacAddressFromDevice(VersionCode.V1, device.ipAddress);

                    logger.Warn("Device did SNMP timeout or AuthrozationException with snmp v2 -  so downgrading it to snmp v1! - " + device.ipAddress + " " + device.macAddress);

                    using (snmpLocalEntities ctx = new snmpLocalEntities())
                    {
                        device pr = ctx.devices.Where(w => w.id.Equals(device.id)).FirstOrDefault();
                        // The passed device is updated as well, so the caller sees the new status
                        // without reloading it.
                        device.status = (int)(ds & ~DeviceStatus.SnmpV2Device);
                        pr.status = device.status;
                        ctx.SaveChanges();
                    }
                }
                catch (Exception ex)
                {
                    logger.Info("Exception while SNMP v1 downgrade check. " + ex.Message + " ip: " + device.ipAddress);
                    throw;
                }
            }

            // An empty MAC counts as a mismatch even when the stored MAC is also empty. Example:
            // stored "" and read "" gives false.
            if (mac == "" || mac != device.macAddress)
            {
                logger.Warn("MAC mismatch. Reality at IP: " + device.ipAddress + " mac: " + mac + " in db: " + device.macAddress);
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Tries a single GET on the MAC OID first. Non-timeout exceptions are logged and leave the
        /// MAC empty, which triggers a walk of the parent subtree. Timeouts from the GET, and any
        /// exception from the walk, reach the caller, and CheckMacAddress relies on the timeout to
        /// decide on a downgrade.
        /// </summary>
        public static string GetMacAddressFromDevice(VersionCode snmpVersion, string ipAddress)
        {
            string mac = "";
            try
            {
                mac = Discovery.ParseMacResponse(SnmpActions.Get(snmpVersion, ipAddress, "1.3.6.1.2.1.2.2.1.6.1").ToList());
            }
            catch (Exception ex) when (!(ex is Lextm.SharpSnmpLib.Messaging.TimeoutException))
            {
                logger.Error("Exception while getting mac from oid 1.3.6.1.2.1.2.2.1.6.1 @ " + ipAddress + ". " + ex.Message);
            }

            // Any non-empty result, including null, is returned as it is; only "" leads to the
            // walk.
            if (mac != "")
            {
                return mac;
            }
            else
            {
                logger.Info("Now trying to get MAC address with snmpwalk... - " + ipAddress);
                return Discovery.ParseMacResponse(SnmpActions.Walk(snmpVersion, ipAddress, "1.3.6.1.2.1.2.2.1.6"));
            }
        }
    }
}
