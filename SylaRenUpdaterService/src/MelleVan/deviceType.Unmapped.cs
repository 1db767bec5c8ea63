/*
 * Adds a lastSync timestamp and a deviceFrequencies collection navigation to the deviceType
 * entity.
 */
namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class deviceType
    {
        public System.DateTime lastSync { get; set; }
    
        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
    }
}
