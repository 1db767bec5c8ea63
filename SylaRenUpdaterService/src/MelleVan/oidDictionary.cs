/*
 * Maps one named oid entry to its group and type by id, with a lastSync time and the reports
 * recorded against it.
 */
namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class oidDictionary
    {
        /// <summary>
        /// Because reports starts as an empty HashSet, a new entry can take related reports without
        /// a null check.
        /// </summary>
        public oidDictionary()
        {
            this.reports = new HashSet<report>();
        }
    
        public long id { get; set; }
        public long oidGroupsId { get; set; }
        public string name { get; set; }
        public string oid { get; set; }
        public long oidTypesId { get; set; }
        public System.DateTime lastSync { get; set; }
    
        public virtual oidType oidType { get; set; }
        public virtual oidGroup oidGroup { get; set; }
        public virtual ICollection<report> reports { get; set; }
    }
}
