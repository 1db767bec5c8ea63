/*
 * Entity pairing a device with an oid type and the nullable time that type is next due.
 */
namespace MelleVan
{
    using System;
    
    public partial class schedule
    {
        public long devicesId { get; set; }
        public long oidTypesId { get; set; }
        public Nullable<System.DateTime> queryTime { get; set; }
    
        public virtual device device { get; set; }
        public virtual oidType oidType { get; set; }
    }
}
