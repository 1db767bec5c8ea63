/*
 * Holds one stored value as text with its queryTime, tied through devicesId and oidDictionaryId to
 * a device and an oidDictionary entry.
 */
namespace MelleVan
{
    using System;
    
    public partial class report
    {
        public long id { get; set; }
        public long devicesId { get; set; }
        public long oidDictionaryId { get; set; }
        public string value { get; set; }
        public System.DateTime queryTime { get; set; }
    
        public virtual device device { get; set; }
        public virtual oidDictionary oidDictionary { get; set; }
    }
}
