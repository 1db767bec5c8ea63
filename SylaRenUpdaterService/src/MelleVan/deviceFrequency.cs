/*
 * Ties one device to one OID type with a frequency, through both keys and navigation properties.
 */
namespace MelleVan
{
    public partial class deviceFrequency
    {
        public long devicesId { get; set; }
        public long oidTypesId { get; set; }
        public long frequency { get; set; }
    
        public virtual oidType oidType { get; set; }
        public virtual device device { get; set; }
    }
}
