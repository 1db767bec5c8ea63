/*
 * Holds one device record with its addresses, type id, status values and license text. It also
 * carries navigation collections of its frequencies, reports and schedules, and a reference to its
 * device type.
 */
using System;
using System.Collections.Generic;

namespace MelleVan
{
    public class device
    {
        /// <summary>
        /// Collections start as empty HashSets so items can be added without null checks.
        /// </summary>
        public device()
        {
            deviceFrequencies = new HashSet<deviceFrequency>();
            reports = new HashSet<report>();
            schedules = new HashSet<schedule>();
        }

        public long id { get; set; }
        public string macAddress { get; set; }
        public string ipAddress { get; set; }
        public long deviceTypesId { get; set; }
        public long status { get; set; }
        public DateTime dateInsert { get; set; }
        public long isPrinter { get; set; }
        public string serial { get; set; }
        public string licenseText { get; set; }

        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
        public virtual deviceType deviceType { get; set; }
        public virtual ICollection<report> reports { get; set; }
        public virtual ICollection<schedule> schedules { get; set; }
    }
}
