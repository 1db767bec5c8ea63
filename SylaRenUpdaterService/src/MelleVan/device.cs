/*
 * Holds one device's stored fields and its links to frequencies, reports, schedules and its type;
 * this part and device.Unmapped.cs form one class.
 */
namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class device
    {
        /// <summary>
        /// Filling the three collections with empty HashSets lets a new device take added items at
        /// once, with no null checks.
        /// </summary>
        public device()
        {
            this.deviceFrequencies = new HashSet<deviceFrequency>();
            this.reports = new HashSet<report>();
            this.schedules = new HashSet<schedule>();
        }
    
        public long id { get; set; }
        public string macAddress { get; set; }
        public string ipAddress { get; set; }
        public long deviceTypesId { get; set; }
        public long status { get; set; }
        public System.DateTime dateInsert { get; set; }
        public long isPrinter { get; set; }
        public string serial { get; set; }
        public string licenseText { get; set; }
    
        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
        public virtual deviceType deviceType { get; set; }
        public virtual ICollection<report> reports { get; set; }
        public virtual ICollection<schedule> schedules { get; set; }
    }
}
