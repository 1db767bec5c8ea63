/*
 * One settings row: a field name and its string value.
 */
namespace MelleVan
{
    public class setting
    {
        public string field { get; set; }
        public string value { get; set; }
    }
}
