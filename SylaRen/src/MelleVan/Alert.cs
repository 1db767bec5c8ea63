/*
 * Builds one alert record by setting its properties column by column from SNMP alert table values.
 * Each value arrives with the last sub-identifier of its column, and the map translates that
 * number into a property name. The value is then written through reflection. How it is written
 * depends on the value's SNMP type: Integer32, OctetString, or anything else. Some columns and
 * types are dropped on purpose.
 */
using Lextm.SharpSnmpLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace MelleVan
{
    /// <summary>
    /// One alert record filled column by column from SNMP alert table entries. Each column is
    /// selected by its entry number through oidToPropertyMap.
    /// </summary>
    public class Alert
    {
        public string macAddress { get; set; }
        public string created { get; set; }
        public int severityLevel { get; set; }
        public int trainingLevel { get; set; }
        public int alertGroup { get; set; }
        public int alertGroupIndex { get; set; }
        public int alertLocation { get; set; }
        public string alertCode { get; set; }
        public string alertDescription { get; set; }
        /// <summary>
        /// Maps a column number to the property it fills; macAddress has no entry here and is never
        /// set by this class.
        /// </summary>
        private Dictionary<uint, string> oidToPropertyMap = new Dictionary<uint, string> {
            { 2, "severityLevel" },
            { 3, "trainingLevel" },
            { 4, "alertGroup" },
            { 5, "alertGroupIndex" },
            { 6, "alertLocation" },
            { 7, "alertCode" },
            { 8, "alertDescription" },
            { 9, "created" }
        };

        public Alert()
        {
            // Stamps local time at creation; entry 9 is skipped below, so this stamp is the value
            // created keeps.
            this.created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }


        public void SetPropertyFromSnmpResponse(uint alertEntryCode, ISnmpData data)
        {
            // Entry 1 and every TimeTicks value are ignored whatever their column.
            if (alertEntryCode == 1 || data.TypeCode == SnmpType.TimeTicks)
            {
                return;
            }
            else if (alertEntryCode == 9)
            {
                return;
            }
            else if (data.TypeCode.Equals(SnmpType.Integer32))
            {
                try
                {
                    // An entry number missing from the map throws KeyNotFoundException, which the
                    // catch rethrows unchanged.
                    PropertyInfo propToSet = this.GetType().GetProperty(oidToPropertyMap[alertEntryCode]);
                    Integer32 valueToSet = (Integer32)data;
                    // alertCode is a string property, so its integer is stored as text, e.g. 1234
                    // becomes "1234"; any other Integer32 column must target an int property or
                    // SetValue throws.
                    if (propToSet.Name == "alertCode")
                    {
                        propToSet.SetValue(this, valueToSet.ToString());
                    }
                    else
                    {
                        propToSet.SetValue(this, valueToSet.ToInt32());
                    }
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            else if (data.TypeCode.Equals(SnmpType.OctetString))
            {
                try
                {
                    PropertyInfo propToSet = this.GetType().GetProperty(oidToPropertyMap[alertEntryCode]);
                    OctetString valueToSet = (OctetString)data;
                    // Bytes are decoded as UTF-8, so the target must be a string property.
                    propToSet.SetValue(this, valueToSet.ToString(Encoding.UTF8));
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            else
            {
                try
                {
                    // Any other SNMP type is stored through its ToString form.
                    this.GetType().GetProperty(oidToPropertyMap[alertEntryCode]).SetValue(this, data.ToString());
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }
    }
}
