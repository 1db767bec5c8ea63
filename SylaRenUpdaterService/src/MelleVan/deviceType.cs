/*
 * Describes a device type by name and SNMP version, with the devices and OID groups that belong to
 * it.
 */
namespace MelleVan
{
    using System.Collections.Generic;
    
    public partial class deviceType
    {
        /// <summary>
        /// Empty sets keep both collections non-null on a new instance.
        /// </summary>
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
