/*
 * Describes a named group with a priority and lastSync time, linked to its oidDictionary entries
 * and deviceTypes.
 */
namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class oidGroup
    {
        /// <summary>
        /// Both collections start empty, so a new group can be filled without null checks.
        /// </summary>
        public oidGroup()
        {
            this.oidDictionaries = new HashSet<oidDictionary>();
            this.deviceTypes = new HashSet<deviceType>();
        }
    
        public long id { get; set; }
        public string name { get; set; }
        public long priority { get; set; }
        public System.DateTime lastSync { get; set; }
    
        public virtual ICollection<oidDictionary> oidDictionaries { get; set; }
        public virtual ICollection<deviceType> deviceTypes { get; set; }
    }
}
