namespace MelleVan
{
    public partial class deviceFrequency
    {
        /// <summary>
        /// A frequency set for one device and OID type.
        /// </summary>
        public long id { get; set; }
        public long deviceId { get; set; }
        public long oidTypesId { get; set; }
        public long frequency { get; set; }
    
        public virtual oidType oidType { get; set; }
        public virtual device device { get; set; }
    }
}
