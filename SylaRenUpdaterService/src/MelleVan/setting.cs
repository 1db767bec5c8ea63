namespace MelleVan
{
    public partial class setting
    {
        /// <summary>
        /// A key/value pair stored in the local database.
        /// </summary>
        public string field { get; set; }
        public string value { get; set; }
    }
}
