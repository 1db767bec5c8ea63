using Easy.Logger;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelleVan
{
    /// <summary>
    /// The server's syncDictionary task: stores the oid groups, dictionary entries, oid types and
    /// device type to group connections it sends, as Discovery stores the same parts of getDevices.
    /// </summary>
    public static class SyncDictionary
    {
        /// <summary>
        /// True when the sync failed, false when everything was saved. Connections naming a device
        /// type this client does not have are skipped.
        /// </summary>
        public static async Task<bool> SyncDictionaryAsync(BravilorAPI.SoapResponseDict dict, snmpLocalEntities snmpe)
        {
            var logger = Log4NetService.Instance.GetLogger("SyncDictionary");
            try
            {
                var mr = new Lextm.SharpSnmpLib.Mib.ReloadableObjectRegistry("modules");
                foreach (var item in dict.dictionary ?? Enumerable.Empty<oidDictionary>())
                {
                    // OIDs containing '%' are kept as they are, the others translated as Discovery does.
                    if (!item.oid.Contains("%"))
                        item.oid = BravilorAPI.TranslateOid(item.oid, mr);
                }
                BravilorAPI.AddOrUpdateEntities(dict.groups, snmpe.oidGroups, snmpe);
                BravilorAPI.AddOrUpdateEntities(dict.types, snmpe.oidTypes, snmpe);
                BravilorAPI.AddOrUpdateEntities(dict.dictionary, snmpe.oidDictionaries, snmpe);
                foreach (var connection in dict.connections ?? Enumerable.Empty<BravilorAPI.Connection>())
                {
                    var devType = snmpe.deviceTypes.FirstOrDefault(d => d.name == connection.name);
                    if (devType != null)
                        devType.oidGroups.Add(snmpe.oidGroups.Find((long)connection.oidGroupsId));
                }
                int saved = await snmpe.SaveChangesAsync();
                logger.Info("SyncDictionary saved: " + (dict.groups?.Count ?? 0) + " groups, " + (dict.dictionary?.Count ?? 0) + " dictionary entries, " + (dict.types?.Count ?? 0) + " types, " + saved + " connection changes.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Error("Exception in SyncDictionary: " + ex);
                return true;
            }
        }
    }
}
