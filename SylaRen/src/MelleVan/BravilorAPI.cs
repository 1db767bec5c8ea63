/*
 * Builds request payloads, posts them to named endpoints through
 * BravilorAPIShared.PostBRAVILORGetJson, and returns the JSON responses as the typed classes
 * declared at the bottom. Every payload is an ExpandoObject that carries the shared authObj under
 * "password", plus fields for that endpoint. Helpers copy response lists into an Entity Framework
 * context, merge lists into a BindingList by id, turn textual SNMP OIDs into dotted numeric form
 * through a MIB registry, and walk a device's SNMP subtree with the version stored for it locally.
 */
using Easy.Logger.Interfaces;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Mib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity.Migrations;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;

namespace MelleVan
{
    public static class BravilorAPI
    {
        /// <summary>
        /// Copied once during type initialization, so a later change to BravilorAPIShared.AuthObj
        /// is not seen by this class.
        /// </summary>
        public static readonly AuthObj authObj;

        static BravilorAPI()
        {
            authObj = BravilorAPIShared.AuthObj;
        }

        /// <summary>
        /// Returns true only when the reply status is Success. It waits up to 8000 ms and sends a
        /// 32-byte zero-filled buffer; a PingException yields false, while other exception types
        /// reach the caller.
        /// </summary>
        public static async Task<bool> PingHost(string nameOrAddress)
        {
            bool pingable = false;
            using (Ping pinger = new Ping())
            {
                try
                {
                    PingReply reply = await pinger.SendPingAsync(nameOrAddress, 8000, new byte[32]).ConfigureAwait(false);
                    pingable = reply.Status == IPStatus.Success;
                }
                catch (PingException)
                {
                }
            }
            return pingable;
        }

        /// <summary>
        /// Sends the given device list next to the password to "getDevices".
        /// </summary>
        public static async Task<GetDevicesResponse> getDevicesAsync(List<Device> devList)
        {
            dynamic data = new ExpandoObject();
            data.password = authObj;
            data.devices = devList;
            return await BravilorAPIShared.PostBRAVILORGetJson<GetDevicesResponse>("getDevices", data).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads place, MAC and IP from the application settings and adds the local machine name,
        /// then nests them under controllerData beside the password, rather than at the top level
        /// as the other calls do.
        /// </summary>
        public static async Task<BravilorAPIShared.GeneralResponse> controllerDataAsync()
        {
            dynamic data = new ExpandoObject();
            data.place = MelleVan.Properties.Squirrel.Default.place;
            data.macAddress = MelleVan.Properties.Squirrel.Default.controllerMac;
            data.ipAddress = MelleVan.Properties.Squirrel.Default.controllerIp;
            data.hostname = System.Environment.MachineName;
            dynamic obj = new ExpandoObject();
            obj.password = authObj;
            obj.controllerData = data;
            return await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPIShared.GeneralResponse>("controllerData", obj).ConfigureAwait(false);
        }

        public static async Task<BravilorAPIShared.GeneralResponse> toggleDeviceAsync(string mac, bool monitored)
        {
            dynamic data = new ExpandoObject();
            data.password = authObj;
            data.monitored = monitored;
            data.macAddress = mac;
            return await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPIShared.GeneralResponse>("deviceToggle", data).ConfigureAwait(false);
        }

        public static async Task<BravilorAPIShared.GeneralResponse> deleteDeviceAsync(string mac)
        {
            dynamic data = new ExpandoObject();
            data.password = authObj;
            data.macAddress = mac;
            return await BravilorAPIShared.PostBRAVILORGetJson<BravilorAPIShared.GeneralResponse>("deviceDelete", data).ConfigureAwait(false);
        }

        public static async Task<WhatsUpResponse> whatsUpAsync()
        {
            dynamic data = new ExpandoObject();
            data.password = authObj;
            return await BravilorAPIShared.PostBRAVILORGetJson<WhatsUpResponse>("whatsUp", data).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks each item in respL for AddOrUpdate on db, then writes everything with one
        /// SaveChanges on sdb and returns the number of state entries it saved. A null list returns
        /// 0 without saving, while an empty list still calls SaveChanges. db must be a set of sdb
        /// for the changes to be written.
        /// </summary>
        public static int AddOrUpdateEntities<TObject>(List<TObject> respL, System.Data.Entity.DbSet<TObject> db, snmpLocalEntities sdb)
        where TObject : class
        {
            if (respL != null)
            {
                foreach (TObject type in respL)
                    db.AddOrUpdate(type);
                return sdb.SaveChanges();
            }
            return 0;
        }

        /// <summary>
        /// Adds each item whose "id" value is not yet in localTable, using reflection because
        /// TObject has no constraint. The "id" value must be a boxed long on both sides, since the
        /// (long) casts unbox and throw for any other runtime type.
        /// </summary>
        public static void AddIdListToLocalDB<TObject>(List<TObject> list, BindingList<TObject> localTable)
        {
            if (list != null && list.Count > 0)
                foreach (TObject temp in list)
                {
                    PropertyInfo prop = temp.GetType().GetProperty("id");
                    var value = prop.GetValue(temp, null);
                    // localTable grows inside the loop, so a second item with the same id in one
                    // list is skipped. Each check scans the whole table.
                    if (!localTable.Any(d => (long)d.GetType().GetProperty("id").GetValue(d, null) == (long)value))
                        localTable.Add(temp);
                }
        }

        public static string TranslateOid(string str, IObjectRegistry registry)
        {
            try
            {
                // Without "::" the text goes straight to ObjectIdentifier, which throws on
                // non-numeric input and ends in the catch.
                if (str.Contains("::"))
                {
                    string module;
                    bool hasNumericPart = false;

                    // Splits into at most two parts so only the leading module part is
                    // translated; "MOD::name.1.2" gives items "MOD::name" and "1.2", and
                    // everything after the first dot stays in the second item untouched.
                    string[] items = str.Split(new char[] { '.' }, 2);

                    // With no dot the whole string is the module name, so an input such as
                    // "MOD::name" is passed whole to the registry.
                    if (items.Length == 2)
                    {
                        module = items[0];
                        hasNumericPart = true;
                    }
                    else
                    {
                        module = str;
                    }

                    uint[] res = registry.Translate(module);

                    ObjectIdentifier ret;
                    if (hasNumericPart)
                    {
                        // Swaps the module part for its numeric form and rejoins it with the
                        // untouched suffix. The ObjectIdentifier constructor then checks the
                        // combined string.
                        items[0] = string.Join(".", res);
                        ret = new ObjectIdentifier(string.Join(".", items));
                    }
                    else
                    {
                        ret = new ObjectIdentifier(res);
                    }
                    return ret.ToString();
                }
                else
                {
                    return new ObjectIdentifier(str).ToString();
                }
            }
            catch (Exception ex)
            {
                Easy.Logger.Log4NetService.Instance.GetLogger("TranslateOid").Error("Exception while translating oid: " + str + " ex: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Walks the subtree under oid on UDP port 161, using the community string from settings
        /// and a 180000 ms timeout. V1 devices get a GetNext walk and V2 devices get a bulk walk.
        /// Any other version leaves the list empty and returns it, while an exception returns null,
        /// so empty and null mean different things.
        /// </summary>
        public static async Task<List<Variable>> GetSNMPDeviceDump(string oid, string mac, string ip, snmpLocalEntities snmpe, IEasyLogger logger, string devName)
        {
            List<Variable> vars = new List<Variable>();
            try
            {
                // The version comes from the first local devices row whose macAddress matches, or
                // from null when none matches.
                VersionCode version = DeviceStatusHelper.GetSnmpVersionOfDevice(snmpe.devices.Where(d => d.macAddress == mac).FirstOrDefault());
                logger.Trace("Getting SNMP dump.");
                if (version == VersionCode.V1)
                {
                    // IPAddress.Parse needs a literal address; a host name throws and the method
                    // returns null. WithinSubtree stops at the first OID outside the start
                    // subtree.
                    Messenger.Walk(VersionCode.V1, new IPEndPoint(IPAddress.Parse(ip), 161), new OctetString(MelleVan.Properties.Squirrel.Default.community), new ObjectIdentifier(oid), vars, 180 * 1000, WalkMode.WithinSubtree);
                }
                else if (version == VersionCode.V2)
                {
                    // A max-repetitions value of 1 asks for one variable per repetition in each
                    // bulk request.
                    Messenger.BulkWalk(VersionCode.V2, new IPEndPoint(IPAddress.Parse(ip), 161), new OctetString(MelleVan.Properties.Squirrel.Default.community), new ObjectIdentifier(oid), vars, 180 * 1000, 1, WalkMode.WithinSubtree, null, null);
                }
            }
            catch (Exception ex)
            {
                logger.Info("SNMP dump request error: " + ex + ex.Message);
                return null;
            }
            return vars;
        }

        /// <summary>
        /// Entries of the devices list that getDevicesAsync sends.
        /// </summary>
        public class Device
        {
            public string name { get; set; }

            public string macAddress { get; set; }

            public string ipAddress { get; set; }

            public bool requestDictionary { get; set; }

            public DateTime dateInsert { get; set; }

            public bool status { get; set; }
        }

        /// <summary>
        /// Unlike Connection, each entry here names a list of group ids.
        /// </summary>
        public class ConnectionList
        {
            public string name { get; set; }

            public List<int> groupIds { get; set; }
        }

        public class Connection
        {
            public string name { get; set; }

            public int oidGroupsId { get; set; }
        }

        public class MacFrequency
        {
            public string macAddress { get; set; }

            /// <summary>
            /// This id is a string, while the other id properties in these classes are int or long.
            /// </summary>
            public string oidTypesId { get; set; }

            public int frequency { get; set; }
        }

        public class DeviceType
        {
            public string name { get; set; }

            public int snmpVersion { get; set; }
        }

        public class DeviceInfo
        {
            public string licenseTypesName { get; set; }

            public string licenseTypesTypeName { get; set; }

            public int id { get; set; }

            public string macAddress { get; set; }

            public string ipAddress { get; set; }

            public int deviceTypesId { get; set; }

            public string name { get; set; }

            public int partnersId { get; set; }

            public string serialNumber { get; set; }

            public string inventoryId { get; set; }

            public string tuszId { get; set; }

            public int operatorsId { get; set; }

            public int serviceTechniciansId { get; set; }

            public int controllersId { get; set; }

            public string place { get; set; }

            public string institute { get; set; }

            public string created { get; set; }

            public int status { get; set; }

            public string financingStatus { get; set; }

            public int licenseTypesId { get; set; }
        }

        /// <summary>
        /// Response to getDevicesAsync. The result, badresult and error strings appear in every
        /// class here that implements IEPRCJsonAPIResponse.
        /// </summary>
        public class GetDevicesResponse : BravilorAPIShared.IEPRCJsonAPIResponse
        {
            public List<oidGroup> groups { get; set; }

            public List<oidDictionary> dictionary { get; set; }

            public List<ConnectionList> connections { get; set; }

            public List<MacFrequency> frequencies { get; set; }

            public List<oidType> types { get; set; }

            public Dictionary<string, DeviceInfo> deviceLicenses { get; set; }

            public string result { get; set; }

            public string badresult { get; set; }

            public string error { get; set; }
        }

        /// <summary>
        /// Response to whatsUpAsync: a taskId, the soapRequest text, and one typed member for each
        /// kind of response, plus soapResponseOth as plain strings.
        /// </summary>
        public class WhatsUpResponse : BravilorAPIShared.IEPRCJsonAPIResponse
        {
            public string taskId { get; set; }

            public string soapRequest { get; set; }

            public SoapResponseDict soapResponseDict { get; set; }

            public SoapResponseFreq soapResponseFreq { get; set; }

            public SoapResponseSet soapResponseSet { get; set; }

            public SoapResponseVer soapResponseVer { get; set; }

            public SoapResponseDump soapResponseDump { get; set; }

            public SoapResponseDeleteDevice soapResponseDeleteDevice { get; set; }

            public SoapResponseDeviceReport soapResponseDeviceReport { get; set; }

            public List<string> soapResponseOth { get; set; }

            public string result { get; set; }

            public string badresult { get; set; }

            public string error { get; set; }
        }

        /// <summary>
        /// Has the same groups, dictionary and types lists as GetDevicesResponse, but its
        /// connections use Connection with a single oidGroupsId.
        /// </summary>
        public class SoapResponseDict
        {
            public List<oidGroup> groups { get; set; }

            public List<oidDictionary> dictionary { get; set; }

            public List<Connection> connections { get; set; }

            public List<oidType> types { get; set; }

            public string result { get; set; }
        }

        /// <summary>
        /// Per-MAC frequencies, with the oid types they refer to.
        /// </summary>
        public class SoapResponseFreq
        {
            public List<MacFrequency> frequencies { get; set; }

            public List<oidType> oidTypes { get; set; }

            public string result { get; set; }
        }

        /// <summary>
        /// Four integer timing settings and a result string.
        /// </summary>
        public class SoapResponseSet
        {
            public int frequency { get; set; }

            public int timeshift { get; set; }

            public int discoveryFrequency { get; set; }

            public int alertFrequency { get; set; }

            public string result { get; set; }
        }

        public class SoapResponseVer
        {
            public List<DeviceType> deviceTypes { get; set; }

            public string result { get; set; }
        }

        /// <summary>
        /// Dump, device report and delete device responses each carry only the target MAC address.
        /// </summary>
        public class SoapResponseDump
        {
            public string macAddress { get; set; }
        }

        public class SoapResponseDeviceReport
        {
            public string macAddress { get; set; }
        }

        public class SoapResponseDeleteDevice
        {
            public string macAddress { get; set; }
        }

        /// <summary>
        /// One value read for a MAC address and an oidDictionary entry, with queryTime kept as a
        /// string.
        /// </summary>
        public class Report
        {
            public int id { get; set; }

            public string macAddress { get; set; }

            public int oidDictionaryId { get; set; }

            public string value { get; set; }

            public string queryTime { get; set; }
        }

        /// <summary>
        /// savedIds is a list of long here, but a list of int in LogResponse.
        /// </summary>
        public class ReportResponse : BravilorAPIShared.IEPRCJsonAPIResponse
        {
            public int saved { get; set; }

            public List<long> savedIds { get; set; }

            public string result { get; set; }

            public string badresult { get; set; }

            public string error { get; set; }
        }

        /// <summary>
        /// Carries MAC lists and the same string-keyed DeviceInfo map as GetDevicesResponse.
        /// </summary>
        public class SyncDevicesResponse : BravilorAPIShared.IEPRCJsonAPIResponse
        {
            public List<string> macAddresses { get; set; }

            public List<string> activeDevices { get; set; }

            public Dictionary<string, DeviceInfo> deviceLicenses { get; set; }

            public string result { get; set; }

            public string badresult { get; set; }

            public string error { get; set; }

        }

        public class LogResponse : BravilorAPIShared.IEPRCJsonAPIResponse
        {
            public int saved { get; set; }

            public List<int> savedIds { get; set; }

            public string result { get; set; }

            public string badresult { get; set; }

            public string error { get; set; }
        }

        /// <summary>
        /// A log entry with a type code, a priority and a string date, tied to a device by
        /// macAddress.
        /// </summary>
        public class Log
        {
            public int id { get; set; }
            public int logType { get; set; }
            public string message { get; set; }
            public int priority { get; set; }
            public string logDate { get; set; }
            public string macAddress { get; set; }
        }

    }

}
