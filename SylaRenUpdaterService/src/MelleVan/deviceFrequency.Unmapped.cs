namespace MelleVan
{
    public partial class deviceFrequency
    {
        /// <summary>
        /// A frequency set for one device and OID type.
        /// </summary>
        public long id { get; set; }
        public long deviceId { get; set; }
    }
}
