/*
 * Wraps SharpSnmpLib's Messenger GET and walk calls with retries and logging. The community, retry
 * count and timeout come from Squirrel.Default settings. The string and single-OID overloads build
 * an endpoint on port 161 and hand off to the two retrying methods. A failed attempt is logged at
 * Debug with its OIDs if it is the first, and at Info after that. The last failure is logged at
 * Error and rethrown, while the two format helpers only render OIDs for these log lines.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Windows;
using Easy.Logger;
using Easy.Logger.Interfaces;
using MelleVan.Properties;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Lextm.SharpSnmpLib.Security;


namespace MelleVan
{
    internal static class SnmpActions
    {
        private static readonly ILogService logService = Log4NetService.Instance;
        private static readonly IEasyLogger logger; 

        static SnmpActions() {
            logger = logService.GetLogger("SnmpActions");
        }

        private static string FormatOidList(IList<Variable> oidList)
        {
            if (oidList == null || oidList.Count == 0)
            {
                return "<none>";
            }

            try
            {
                var oids = new List<string>(oidList.Count);
                foreach (var item in oidList)
                {
                    if (item?.Id == null)
                    {
                        continue;
                    }

                    oids.Add(item.Id.ToString());
                }

                return oids.Count == 0 ? "<none>" : string.Join(", ", oids);
            }
            catch
            {
                // Any error while formatting yields "<unavailable>" so logging never replaces the
                // original SNMP exception.
                return "<unavailable>";
            }
        }

        private static string FormatOid(ObjectIdentifier oid)
        {
            try
            {
                return oid?.ToString() ?? "<none>";
            }
            catch
            {
                return "<unavailable>";
            }
        }

        /// <summary>
        /// Tries up to SnmpRetry times; e.g. with SnmpRetry 3, attempts 1 and 2 are logged and
        /// looped, and attempt 3 is logged at Error and rethrown.
        /// </summary>
        public static IList<Variable> Get(VersionCode versionCode, IPEndPoint ipAddress, IList<Variable> oidList, int? timeout=null) 
        {
            int retry = 0;

            while (retry < Squirrel.Default.SnmpRetry)
            {
                try
                {
                    retry = retry + 1;

                    // A caller timeout is used as milliseconds; otherwise SnmpTimeout is treated
                    // as seconds, e.g. 2 gives 2000 ms.
                    return Messenger.Get(
                        versionCode,
                        ipAddress,
                        new OctetString(Squirrel.Default.community),
                        oidList,
                        timeout ?? (Squirrel.Default.SnmpTimeout * 1000));
                }
                catch (Exception ex)
                {
                    if (retry == 1)
                    {
                        logger.Debug($"Attempt {retry} failed for SNMP GET on {ipAddress.Address}: oid(s)={FormatOidList(oidList)}. {ex.Message}");
                    }
                    else
                    {
                        logger.Info($"Attempt {retry} failed for SNMP GET on {ipAddress.Address}: {ex.Message}");
                    }

                    if (retry >= Squirrel.Default.SnmpRetry)
                    {
                        logger.Error($"SNMP GET operation failed after {Squirrel.Default.SnmpRetry} attempts. target={ipAddress.Address} oid(s)={FormatOidList(oidList)}");
                        throw;
                    }
                }
            }

            // Reached only when SnmpRetry is zero or less, so no request is sent and null is
            // returned.
            return null;
        }

        public static IList<Variable> Get(VersionCode versionCode, string ipAddress, IList<Variable> oidList, int? timeout=null)
        {
            // Parsing happens outside the retry loop, so a malformed address throws at once
            // without any retry.
            return Get(versionCode, new IPEndPoint(IPAddress.Parse(ipAddress), 161), oidList, timeout);
        }

        public static IList<Variable> Get(VersionCode versionCode, string ipAddress, string oid)
        {
            return Get(versionCode, ipAddress, new List<Variable> { new Variable(new ObjectIdentifier(oid)) });
        }

        /// <summary>
        /// Collects every variable within the subtree under oid, with the same retry and logging as
        /// Get.
        /// </summary>
        public static List<Variable> Walk(VersionCode versionCode, string ipAddress, ObjectIdentifier oid)
        {
            int retry = 0;

            while (retry < Squirrel.Default.SnmpRetry)
            {
                try
                {
                    retry = retry + 1;

                    // A fresh list per attempt keeps variables from a failed partial walk out of
                    // the returned list.
                    var oidList = new List<Variable>();
                    
                    switch (versionCode)
                    {
                        case VersionCode.V1:
                            // V1 has no GETBULK, so a plain walk is used; the timeout is 3000
                            // times SnmpTimeout, e.g. 2 gives 6000 ms.
                            Messenger.Walk(
                                VersionCode.V1,
                                new IPEndPoint(IPAddress.Parse(ipAddress), 161),
                                new OctetString(Squirrel.Default.community),
                                oid,
                                oidList,
                                3000 * Squirrel.Default.SnmpTimeout,
                                WalkMode.WithinSubtree
                            );
                            break;
                        case VersionCode.V2:
                            // V2 walks with GETBULK using max repetitions 1 and no privacy
                            // provider or report.
                            Messenger.BulkWalk(
                                VersionCode.V2,
                                new IPEndPoint(IPAddress.Parse(ipAddress), 161),
                                new OctetString(Squirrel.Default.community),
                                oid,
                                oidList,
                                3000 * Squirrel.Default.SnmpTimeout,
                                1,
                                WalkMode.WithinSubtree,
                                null,
                                null
                            );
                            break;
                        default:
                            // Thrown inside the try, so an unsupported version is also logged and
                            // retried until the attempts run out.
                            throw new System.NotSupportedException("Version " + versionCode.ToString() + " is not supported in SnmpActions");
                    }
                    
                    return oidList;
                }
                catch (Exception ex)
                {
                    if (retry == 1)
                    {
                        logger.Debug($"Attempt {retry} failed for SNMP WALK on {ipAddress}: oid={FormatOid(oid)}. {ex.Message}");
                    }
                    else
                    {
                        logger.Info($"Attempt {retry} failed for SNMP WALK on {ipAddress}: {ex.Message}");
                    }

                    if (retry >= Squirrel.Default.SnmpRetry)
                    {
                        logger.Error($"SNMP WALK operation failed after {Squirrel.Default.SnmpRetry} attempts. target={ipAddress} oid={FormatOid(oid)}");
                        throw;
                    }
                }
            }
            // As in Get, reached only when SnmpRetry is not positive.
            return null;
        }

        public static List<Variable> Walk(VersionCode versionCode, string ipAddress, string oid)
        {
            return Walk(versionCode, ipAddress, new ObjectIdentifier(oid));
        }
    }
}
