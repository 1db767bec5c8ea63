/*
 * Declares part of the device entity: address and access fields, a descriptor, reachability flags
 * with a nullable last-reachable time, a change timestamp and the deviceType1 navigation.
 * Instances are exposed through the devices set of snmpLocalEntities.
 */
namespace MelleVan
{
    using System;
    using System.Collections.Generic;
    
    public partial class device
    {
        public string ip { get; set; }
        public string name { get; set; }
        public string snmpVersion { get; set; }
        public string readCommunity { get; set; }
        public string writeCommunity { get; set; }
        public string descriptor { get; set; }
        public Nullable<System.DateTime> lastReachable { get; set; }
        /// <summary>
        /// deviceTypeId is the key behind deviceType1.
        /// </summary>
        public long deviceTypeId { get; set; }
        public bool isReachable { get; set; }
        public bool isSuccess { get; set; }
        public System.DateTime lastChanged { get; set; }
    
        public virtual deviceType deviceType1 { get; set; }
    }
}
