/*
 * Holds one stored setting as a field name and its string value.
 */
namespace MelleVan
{
    public partial class setting
    {
        public string field { get; set; }
        public string value { get; set; }
    }
}
