/*
 * Holds the fields of one device entry: identity, addresses, serial, status and license text.
 */
using System;

namespace MelleVan
{
    public class devListFormEntry
    {
        public long devId { get; set; }
        public string devName { get; set; }

        public string ipAddress { get; set; }
        public string macAddress { get; set; }
        public string macAddressDisplay
        {
            get
            {
                // Dashes become colons, so "AA-BB-CC-DD-EE-FF" displays as "AA:BB:CC:DD:EE:FF".
                // Null, empty or whitespace values are returned unchanged.
                if (!string.IsNullOrWhiteSpace(macAddress))
                {
                    return macAddress.Replace("-", ":");
                }
                else
                {
                    return macAddress;
                }
            }
        }
        public string serial { get; set; }
        public bool status { get; set; }
        public int statusInt { get; set; }
        public string licenseText { get; set; }
    }
}
