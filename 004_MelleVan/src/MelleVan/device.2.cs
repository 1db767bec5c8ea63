namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class device
    {
        /// <summary>
        /// All three collections start empty, so new devices can take children before being saved.
        /// </summary>
        public device()
        {
            this.deviceFrequencies = new HashSet<deviceFrequency>();
            this.reports = new HashSet<report>();
            this.schedules = new HashSet<schedule>();
        }
    
        public long id { get; set; }
        public string ip { get; set; }
        public string name { get; set; }
        /// <summary>
        /// This string is separate from deviceTypeId, which links to deviceType1.
        /// </summary>
        public string deviceType { get; set; }
        public string snmpVersion { get; set; }
        public string readCommunity { get; set; }
        public string writeCommunity { get; set; }
        public string descriptor { get; set; }
        /// <summary>
        /// Null until the device has been reached.
        /// </summary>
        public Nullable<System.DateTime> lastReachable { get; set; }
        /// <summary>
        /// deviceTypeId is the key behind deviceType1, while the deviceType string is not tied to
        /// it.
        /// </summary>
        public long deviceTypeId { get; set; }
        public bool isReachable { get; set; }
        public bool isSuccess { get; set; }
        public System.DateTime lastChanged { get; set; }
    
        public virtual deviceType deviceType1 { get; set; }
        public virtual ICollection<deviceFrequency> deviceFrequencies { get; set; }
        public virtual ICollection<report> reports { get; set; }
        public virtual ICollection<schedule> schedules { get; set; }
    }
}
