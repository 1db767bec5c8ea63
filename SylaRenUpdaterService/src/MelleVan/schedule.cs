/*
 * Links a device to an oidType through devicesId and oidTypesId, with an optional queryTime.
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
