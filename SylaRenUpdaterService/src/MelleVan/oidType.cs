/*
 * Describes a named type with a frequency value, linked to its deviceFrequencies, oidDictionaries
 * and schedules.
 */
namespace MelleVan
{
    using System.Collections.Generic;
    
    public partial class oidType
    {
        /// <summary>
        /// All three collections start as empty HashSets, so related rows can be added to a new
        /// oidType without null checks.
        /// </summary>
        public oidType()
        {
            this.deviceFrequencies = new HashSet<deviceFrequency>();
            this.oidDictionaries = new HashSet<oidDictionary>();
            this.schedules = new HashSet<schedule>();
        }
    
        public long id { get; set; }
        public string name { get; set; }
        public long frequency { get; set; }
    
        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
        public virtual ICollection<oidDictionary> oidDictionaries { get; set; }
        public virtual ICollection<schedule> schedules { get; set; }
    }
}
