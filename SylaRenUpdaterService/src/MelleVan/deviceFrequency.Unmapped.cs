/*
 * Adds the id and deviceId columns to the deviceFrequency entity.
 */
namespace MelleVan
{
    public partial class deviceFrequency
    {
        public long id { get; set; }
        public long deviceId { get; set; }
    }
}
