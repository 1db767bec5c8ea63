namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class deviceType
    {
        /// <summary>
        /// Collections start empty; oidGroups links device types to OID groups.
        /// </summary>
        public deviceType()
        {
            this.deviceFrequencies = new HashSet<deviceFrequency>();
            this.devices = new HashSet<device>();
            this.oidGroups = new HashSet<oidGroup>();
        }
    
        public long id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// lastSync is a non-nullable DateTime, so a new instance carries DateTime.MinValue.
        /// </summary>
        public System.DateTime lastSync { get; set; }
    
        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
        public virtual ICollection<device> devices { get; set; }
        public virtual ICollection<oidGroup> oidGroups { get; set; }
    }
}
