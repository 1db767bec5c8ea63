/*
 * Holds two shared lookup tables: one maps service names to SNMP OID strings, the other maps
 * numeric counter keys, held as strings, to scan counter names. Both are public, mutable static
 * fields, so every reader shares one instance and any code can change it, and a key such as "3"
 * must match that exact text.
 */
using System.Collections.Generic;

namespace MelleVan
{
    internal static class DeviceSpecifics
    {
        public static Dictionary<string, string> XeroxDeviceServices = new Dictionary<string, string>
        {
            { "hrDevicePrinter", "1.3.6.1.2.1.25.3.1.5" },
            { "xcmHrDeviceScanner", "1.3.6.1.4.1.253.8.52.2.102" },
            { "xcmHrDeviceCopier", "1.3.6.1.4.1.253.8.52.2.103" },
            { "xcmHrDeviceServerFax", "1.3.6.1.4.1.253.8.52.2.119" },
            { "xcmHrDeviceInernetFax", "1.3.6.1.4.1.253.8.52.2.118" }
        };

        public static Dictionary<string, string> LexmarkScanCounters = new Dictionary<string, string>
        {
            { "3","scanToEmailAdf" },
            { "4","scanToNetAdf" },
            { "5","scanToLocalHostAdf" },
            { "6","scanToUsbAdf" },
            { "7","scanToFtpAdf" },
            { "259","scanToEmailFlatbed" },
            { "260","scanToNetFlatbed" },
            { "261","scanToLocalHostFlatbed" },
            { "262","scanToUsbFlatbed" },
            { "263","scanToFtpFlatbed" },
            { "771","scanToEmailDuplex" },
            { "772","scanToNetDuplex" },
            { "773","scanToLocalHostDuplex" },
            { "774","scanToUsbDuplex" },
            { "775","scanToFtpDuplex" }
        };
    }
}
