/*
 * Device type entity holding an SNMP version plus the collections of its devices and oid groups.
 * The constructor starts both collections as empty sets, so a new instance never has them null.
 */
using System.Collections.Generic;

namespace MelleVan
{
    public class deviceType
    {
        public deviceType()
        {
            this.devices = new HashSet<device>();
            this.oidGroups = new HashSet<oidGroup>();
        }

        public long id { get; set; }
        public string name { get; set; }
        public long snmpVersion { get; set; }

        public virtual ICollection<device> devices { get; set; }
        public virtual ICollection<oidGroup> oidGroups { get; set; }
    }
}
