/*
 * Chooses the SNMP version for requests from a device's status flags: V2 when SnmpV2Device is set,
 * otherwise V1.
 */
namespace MelleVan
{
    internal static class DeviceStatusHelper
    {
        public static Lextm.SharpSnmpLib.VersionCode GetSnmpVersionOfDevice(device dev)
        {
            DeviceStatus ds = (DeviceStatus)dev.status;
            if (ds.HasFlag(DeviceStatus.SnmpV2Device))
                return Lextm.SharpSnmpLib.VersionCode.V2;
            else
                return Lextm.SharpSnmpLib.VersionCode.V1;
        }
    }
}
