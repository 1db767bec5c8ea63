/*
 * Ties one device to one oid type with a frequency value, through both ids and navigation
 * references.
 */
namespace MelleVan
{
    public class deviceFrequency
    {
        public long devicesId { get; set; }
        public long oidTypesId { get; set; }
        public long frequency { get; set; }

        public virtual oidType oidType { get; set; }
        public virtual device device { get; set; }
    }
}
