/*
 * Asks a networked printer for the fault codes it currently reports, over a SOAP management
 * endpoint, and keeps a static table that turns such codes into readable messages.
 * GetXeroxErrorCodes posts one fixed GetDeviceFaultState envelope to the device's anonymous
 * management path. It parses the XML reply and returns the PrimaryChainLink text of each FailCode
 * element in document order. The method does not consult VersalinkErrorCodes itself; callers look
 * the returned codes up there. Failures are reported as null, while a successful reply with no
 * faults gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Easy.Logger;
using Easy.Logger.Interfaces;

namespace MelleVan
{
    /// <summary>
    /// Holds no instance state. Everything in it belongs to the type and is built once by the type
    /// initializer, in field declaration order.
    /// </summary>
    public static class XeroxSoapDeviceFaults
    {
        /// <summary>
        /// Static field initializers run top to bottom, so this field is assigned before logger
        /// calls GetLogger on it. Moving logger above this line would make that call run on null
        /// and fail type initialization.
        /// </summary>
        private static readonly ILogService logService = Log4NetService.Instance;
        /// <summary>
        /// Maps a fault code in 'NNN-NNN' form, written with an ASCII hyphen, to display text; for
        /// example the key '093-400' gives 'TONER_K Low'. Descriptions that repeat the code use an
        /// en dash, so they cannot be fed back as keys. The collection initializer calls Add for
        /// each entry, so a repeated key would throw during type initialization and make every
        /// member of the class unusable. 268 is only the starting capacity. Lookups use the default
        /// ordinal comparer and need an exact match. The field is public and mutable, so entries
        /// can be added or replaced at run time.
        /// </summary>
        public static Dictionary<string, string> VersalinkErrorCodes = new Dictionary<string, string>(268)
        { { "000-000", "Fault or Error (000–000)" }
            ,
            { "005-305", "Close Cover or Door (005–305)" }
            ,
            { "010-420", "FUSER Near End of Life" }
            ,
            { "010-421", "FUSER Past End of Life" }
            ,
            { "010-914", "Error (010–914)" }
            ,
            { "012-300", "Close Cover or Door (012–300)" }
            ,
            { "012-301", "Close Cover or Door (012–301)" }
            ,
            { "012-302", "Close Cover or Door (012–302)" }
            ,
            { "012-303", "Close Cover or Door (012–303)" }
            ,
            { "013-306", "Close Cover or Door (013–306)" }
            ,
            { "013-307", "Close Cover or Door (013–307)" }
            ,
            { "016-413", "Remote Services Error (016–413)" }
            ,
            { "016-414", "Remote Services Error (016–414)" }
            ,
            { "016-415", "Remote Services Error (016–415)" }
            ,
            { "016-416", "Remote Services Error (016–416)" }
            ,
            { "016-417", "Remote Services Error (016–417)" }
            ,
            { "016-426", "Remote Services Error (016–426)" }
            ,
            { "016-454", "Error Updating IP Address (016–454)" }
            ,
            { "024-923", "TONER_Y Empty" }
            ,
            { "024-924", "TONER_M Empty" }
            ,
            { "024-925", "TONER_C Empty" }
            ,
            { "024-926", "PUNCHER Not Installed Correctly " }
            ,
            { "024-933", "Replace DRUM_Y" }
            ,
            { "024-940", "Replace DRUM_M" }
            ,
            { "024-941", "Replace DRUM_C" }
            ,
            { "024-946", " Not Fully Inserted" }
            ,
            { "024-947", " Not Fully Inserted" }
            ,
            { "024-948", " Not Fully Inserted" }
            ,
            { "024-949", " Not Fully Inserted" }
            ,
            { "024-950", " Empty" }
            ,
            { "024-951", " Empty" }
            ,
            { "024-952", " Empty" }
            ,
            { "024-953", " Empty" }
            ,
            { "024-954", " Empty" }
            ,
            { "024-955", " Empty" }
            ,
            { "024-956", " Empty" }
            ,
            { "024-957", " Empty" }
            ,
            { "024-963", "PUNCHER Full" }
            ,
            { "024-970", " Not Fully Inserted" }
            ,
            { "024-971", " Not Fully Inserted" }
            ,
            { "026-400", "Too Many USB Connections (026–400)" }
            ,
            { "026-402", "Print Speed Reduced (026–402)" }
            ,
            { "062-300", "Close Cover or Door (062–300)" }
            ,
            { "077-300", "Close Cover or Door (077–300)" }
            ,
            { "077-301", "Close Cover or Door (077–301)" }
            ,
            { "077-302", "Close Cover or Door (077–302)" }
            ,
            { "077-305", "Close Cover or Door (077–305)" }
            ,
            { "077-308", "Close Cover or Door (077–308)" }
            ,
            { "091-300", "Close Cover or Door (091–300)" }
            ,
            { "091-400", "WASTE_TONER_BOX Almost Full " }
            ,
            { "091-401", "DRUM_K Near End of Life" }
            ,
            { "091-402", "DRUM_K Past End of Life" }
            ,
            { "091-405", "Reorder WASTE_TONER_BOX" }
            ,
            { "091-406", "Reorder DRUM_K " }
            ,
            { "091-411", "DRUM_Y Near End of Life" }
            ,
            { "091-416", "Reorder DRUM_Y " }
            ,
            { "091-421", "DRUM_M Near End of Life" }
            ,
            { "091-426", "Reorder DRUM_M " }
            ,
            { "091-431", "DRUM_C Near End of Life" }
            ,
            { "091-436", "Reorder DRUM_C " }
            ,
            { "091-444", "Reorder DRUM_YMCK " }
            ,
            { "091-445", "DRUM_YMCK Near End of Life" }
            ,
            { "091-446", "DRUM_YMCK Past End of Life" }
            ,
            { "091-480", "DRUM_Y Past End of Life" }
            ,
            { "091-481", "DRUM_M Past End of Life" }
            ,
            { "091-482", "DRUM_C Past End of Life" }
            ,
            { "091-911", "WASTE_TONER_BOX Full" }
            ,
            { "091-913", "Replace DRUM_K" }
            ,
            { "091-914", "DRUM_K Fault" }
            ,
            { "091-915", "DRUM_K Fault" }
            ,
            { "091-916", "DRUM_K Mismatch" }
            ,
            { "091-917", "DRUM_Y Fault" }
            ,
            { "091-918", "DRUM_M Fault" }
            ,
            { "091-919", "DRUM_C Fault" }
            ,
            { "091-920", "DRUM_Y Fault" }
            ,
            { "091-921", "DRUM_K Not Installed Correctly" }
            ,
            { "091-922", "DRUM_M Fault" }
            ,
            { "091-923", "DRUM_C Fault" }
            ,
            { "091-924", "DRUM_Y Mismatch" }
            ,
            { "091-925", "DRUM_M Mismatch" }
            ,
            { "091-926", "DRUM_C Mismatch" }
            ,
            { "091-927", "DRUM_Y Not Installed Correctly" }
            ,
            { "091-928", "DRUM_M Not Installed Correctly" }
            ,
            { "091-929", "DRUM_C Not Installed Correctly" }
            ,
            { "091-932", "Replace DRUM_Y" }
            ,
            { "091-933", "Replace DRUM_M" }
            ,
            { "091-934", "Replace DRUM_C" }
            ,
            { "093-400", "TONER_K Low" }
            ,
            { "093-406", "Reorder TONER_K " }
            ,
            { "093-407", "Reorder TONER_Y " }
            ,
            { "093-408", "Reorder TONER_M " }
            ,
            { "093-409", "Reorder TONER_C " }
            ,
            { "093-423", "TONER_Y Low" }
            ,
            { "093-424", "TONER_M Low" }
            ,
            { "093-425", "TONER_C Low" }
            ,
            { "093-444", "TONER_K Empty" }
            ,
            { "093-445", "TONER_K2 Empty" }
            ,
            { "093-912", "TONER_K Empty" }
            ,
            { "093-913", "TONER_Y Not Installed Correctly" }
            ,
            { "093-914", "TONER_M Not Installed Correctly" }
            ,
            { "093-915", "TONER_C Not Installed Correctly" }
            ,
            { "093-916", "TONER_K Not Installed Correctly" }
            ,
            { "093-924", "TONER_K Fault" }
            ,
            { "093-925", "TONER_K Fault" }
            ,
            { "093-926", "TONER_K Cartridge Mismatch" }
            ,
            { "093-927", "TONER_Y Fault" }
            ,
            { "093-928", "TONER_M Fault" }
            ,
            { "093-929", "TONER_C Fault" }
            ,
            { "093-933", "TONER_Y Fault" }
            ,
            { "093-934", "TONER_M Fault" }
            ,
            { "093-935", "TONER_C Fault" }
            ,
            { "093-937", "TONER_Y Cartridge Mismatch" }
            ,
            { "093-938", "TONER_M Cartridge Mismatch" }
            ,
            { "093-939", "TONER_C Cartridge Mismatch" }
            ,
            { "094-417", "IDT Near End of Life" }
            ,
            { "094-419", "BTR Near End of Life" }
            ,
            { "094-420", "IDT Past End of Life" }
            ,
            { "094-422", "BTR Past End of Life" }
            ,
            { "095-912", "Replace DRUM_YMCK" }
            ,
            { "093-919", "TONER_K Fault" }
            ,
            { "010-910", "FUSER_WEB Past End of Life" }
            ,
            { "005-400", "Clean Scanner (005–400)" }
            ,
            { "094-911", "MAINTENANCE_KIT1 Not Installed Correctly" }
            ,
            { "096-918", "Cartridge Error (096–918)" }
            ,
            { "024-943", "FRONT_BOOKLET Out of Staples" }
            ,
            { "024-976", "STAPLER Error" }
            ,
            { "024-977", "STAPLER Install Error" }
            ,
            { "024-978", "FRONT_BOOKLET Error" }
            ,
            { "024-979", "STAPLER Out of Staples" }
            ,
            { "024-984", "FRONT_BOOKLET Out of Staples" }
            ,
            { "075-911", " Not Fully Inserted" }
            ,
            { "018-427", "IP Address Range Overlap (018–427)" }
            ,
            { "092-911", "Cartridge Requires Shaking (TONER_Y)" }
            ,
            { "092-912", "Cartridge Requires Shaking (TONER_M)" }
            ,
            { "092-913", "Cartridge Requires Shaking (TONER_C)" }
            ,
            { "092-914", "Cartridge Requires Shaking (TONER_K)" }
            ,
            { "093-441", "Cartridge Requires Shaking (TONER_Y)" }
            ,
            { "093-442", "Cartridge Requires Shaking (TONER_M)" }
            ,
            { "093-443", "Cartridge Requires Shaking (TONER_C)" }
            ,
            { "093-480", "TONER_Y Empty" }
            ,
            { "093-481", "TONER_M Empty" }
            ,
            { "093-482", "TONER_C Empty" }
            ,
            { "062-400", "Close Cover or Door (062–400)" }
            ,
            { "018-439", "Wi-Fi Direct Error (018–439)" }
            ,
            { "018-440", "Wi-Fi Direct Error (018–440)" }
            ,
            { "018-441", "Wi-Fi Direct Error (018–441)" }
            ,
            { "016-917", "TONER_Y Empty" }
            ,
            { "016-918", "TONER_M Empty" }
            ,
            { "016-919", "TONER_C Empty" }
            ,
            { "072-312", "Incompatible Paper Tray Has Been Detected (072–312)" }
            ,
            { "073-312", "Incompatible Paper Tray Has Been Detected (073–312)" }
            ,
            { "074-312", "Incompatible Paper Tray Has Been Detected (074–312)" }
            ,
            { "077-359", "Incompatible Paper Tray Has Been Detected (077–359)" }
            ,
            { "012-354", "Incompatible Finisher or Mailbox Has Been Detected (012–354)" }
            ,
            { "011-301", "Close Cover or Door (011–301)" }
            ,
            { "012-405", "Reorder STAPLER" }
            ,
            { "014-302", "Close Cover or Door (014–302)" }
            ,
            { "014-303", "Close Cover or Door (014–303)" }
            ,
            { "014-304", "Close Cover or Door (014–304)" }
            ,
            { "028-989", " Not Fully Inserted" }
            ,
            { "030-910", " Empty" }
            ,
            { "077-407", "FEED_ROLL_TRAY5 Near End of Life" }
            ,
            { "077-408", "FEED_ROLL_TRAY5 Past End of Life" }
            ,
            { "091-943", "DRUM_Y Mismatch" }
            ,
            { "091-944", "DRUM_M Mismatch" }
            ,
            { "091-945", "DRUM_C Mismatch" }
            ,
            { "093-413", "DEVE_K Past End of Life. Call for Service." }
            ,
            { "093-414", "DEVE_Y Near End of Life. Call for Service." }
            ,
            { "093-415", "DEVE_M Near End of Life. Call for Service." }
            ,
            { "093-416", "DEVE_C Near End of Life. Call for Service." }
            ,
            { "093-417", "DEVE_K Near End of Life. Call for Service." }
            ,
            { "093-418", "DEVE_Y Past End of Life. Call for Service." }
            ,
            { "093-419", "DEVE_M Past End of Life. Call for Service." }
            ,
            { "093-420", "DEVE_C Past End of Life. Call for Service." }
            ,
            { "093-437", "DEVE_K End of Life. Call for Service." }
            ,
            { "093-438", "DEVE_Y End of Life. Call for Service." }
            ,
            { "093-439", "DEVE_M End of Life. Call for Service." }
            ,
            { "093-440", "DEVE_C End of Life. Call for Service." }
            ,
            { "093-944", "DEVE_Y End of Life. Call for Service." }
            ,
            { "093-945", "DEVE_M End of Life. Call for Service." }
            ,
            { "093-946", "DEVE_C End of Life. Call for Service." }
            ,
            { "093-947", "DEVE_K End of Life. Call for Service." }
            ,
            { "093-960", "TONER_Y Cartridge Mismatch" }
            ,
            { "093-961", "TONER_M Cartridge Mismatch" }
            ,
            { "093-962", "TONER_C Cartridge Mismatch" }
            ,
            { "093-970", "TONER_Y Not Installed Correctly" }
            ,
            { "093-971", "TONER_M Not Installed Correctly" }
            ,
            { "093-972", "TONER_C Not Installed Correctly" }
            ,
            { "094-400", "Reorder BTR" }
            ,
            { "094-402", "Past End of Life BTR" }
            ,
            { "010-418", "Reorder FUSER" }
            ,
            { "071-404", "Reorder FEED_ROLL1" }
            ,
            { "072-404", "Reorder FEED_ROLL2" }
            ,
            { "073-404", "Reorder FEED_ROLL3" }
            ,
            { "074-404", "Reorder FEED_ROLL4" }
            ,
            { "082-400", "Reorder FEED_ROLL_TRAY5" }
            ,
            { "094-414", "Reorder IDT" }
            ,
            { "094-415", "Reorder BTR" }
            ,
            { "094-416", "Reorder MAINTENANCE_KIT1" }
            ,
            { "094-424", "MAINTENANCE_KIT1 Near End of Life" }
            ,
            { "094-426", "MAINTENANCE_KIT1 Past End of Life" }
            ,
            { "012-416", "PUNCHER Almost Full" }
            ,
            { "012-417", "PUNCHER Full" }
            ,
            { "012-296", "Stapler Position Error (012–296)" }
            ,
            { "024-989", "REAR_BOOKLET Out of Staples" }
            ,
            { "078-300", "Close Cover or Door (078–300)" }
            ,
            { "078-301", "Close Cover or Door (078–301)" }
            ,
            { "078-305", "Close Cover or Door (078–305)" }
            ,
            { "071-401", "FEED_ROLL1 Near End of Life" }
            ,
            { "071-402", "FEED_ROLL1 Past End of Life" }
            ,
            { "072-401", "FEED_ROLL2 Near End of Life" }
            ,
            { "072-402", "FEED_ROLL2 Past End of Life" }
            ,
            { "073-401", "FEED_ROLL3 Near End of Life" }
            ,
            { "073-402", "FEED_ROLL3 Past End of Life" }
            ,
            { "074-401", "FEED_ROLL4 Near End of Life" }
            ,
            { "074-402", "FEED_ROLL4 Past End of Life" }
            ,
            { "093-401", "TONER_Y Not Installed Correctly" }
            ,
            { "093-403", "TONER_M Not Installed Correctly" }
            ,
            { "093-404", "TONER_C Not Installed Correctly" }
            ,
            { "012-307", "Close Cover or Door (012–307)" }
            ,
            { "012-406", "Reorder FRONT_BOOKLET" }
            ,
            { "012-407", "Reorder REAR_BOOKLET" }
            ,
            { "013-300", "Close Cover or Door (013–300)" }
            ,
            { "076-300", "Close Cover or Door (076–300)" }
            ,
            { "091-910", "WASTE_TONER_BOX Not Installed Correctly" }
            ,
            { "094-418", "IBT_BELT_CLEANER Near End of Life" }
            ,
            { "094-421", "IBT_BELT_CLEANER Past End of Life" }
            ,
            { "078-410", "FEED_ROLL_HCF1_TRAY1 Past End of Life" }
            ,
            { "075-402", "FEED_ROLL5 Past End of Life" }
            ,
            { "012-401", "STAPLER Out of Staples" }
            ,
            { "012-403", "FRONT_BOOKLET Out of Staples" }
            ,
            { "012-404", "REAR_BOOKLET Out of Staples" }
            ,
            { "094-916", "Replace MAINTENANCE_KIT1" }
            ,
            { "094-427", "MAINTENANCE_KIT2 Past End of Life" }
            ,
            { "005-309", "Close Cover or Door (005–309)" }
            ,
            { "005-942", "Number of Originals Loaded Exceeds Maximum (005–942)" }
            ,
            { "014-305", "Close Cover or Door (014–305)" }
            ,
            { "024-916", "The Output Tray is Full (024–916)" }
            ,
            { "024-917", "The Output Tray is Full (024–917)" }
            ,
            { "024-920", "The Output Tray is Full (024–920)" }
            ,
            { "024-927", "The Output Tray is Full (024–927)" }
            ,
            { "024-980", "The Output Tray is Full (024–980)" }
            ,
            { "024-981", "The Output Tray is Full (024–981)" }
            ,
            { "024-983", "The Output Tray is Full (024–983)" }
            ,
            { "024-987", "The Output Tray is Full (024–987)" }
            ,
            { "028-915", "The Output Tray is Full (028–915)" }
            ,
            { "077-454", "The Output Tray is Full (077–454)" }
            ,
            { "016-437", "Software Update Available" }
            ,
            { "727-442", "D5100M313" }
            ,
            { "727-443", "D5100M314" }
            ,
            { "727-444", "D5100M315" }
            ,
            { "727-446", "D5100M316" }
            ,
            { "727-447", "D5100M317" }
            ,
            { "727-452", "D5100M318" }
            ,
            { "718-408", "D5100M319" }
            ,
            { "718-409", "D5100M320" }
            ,
            { "718-412", "D5100M321" }
            ,
            { "718-413", "D5100M322" }
            ,
            { "718-415", "D5100M323" }
            ,
            { "718-416", "D5100M324" }
            ,
            { "718-429", "D5100M325" }
            ,
            { "718-430", "D5100M326" }
            ,
            { "718-431", "D5100M327" }
            ,
            { "718-432", "D5100M328" }
            ,
            { "718-433", "D5100M329" }
            ,
            { "718-435", "D5100M330" }
            ,
            { "718-436", "D5100M331" }
            ,
            { "094-917", "BTR End of Life" },
        };
        /// <summary>
        /// Named logger used only by the catch block below. It depends on logService already being
        /// assigned when this initializer runs.
        /// </summary>
        private static readonly IEasyLogger logger = logService.GetLogger("VersalinkDeviceFaults");

        /// <summary>
        /// Returns the codes as a list, an empty list when the device reports no faults, or null
        /// when the reply status is not a success or an exception is raised in the try block.
        /// Callers must tell null apart from an empty list: null means failure, empty means a
        /// fault-free device.
        /// </summary>
        public static async Task<List<string>> GetXeroxErrorCodes(string ip)
        {
            try
            {
                // A new HttpClient is created and disposed on every call, so no connection or
                // setting carries over between calls. Its default 100-second timeout applies, and
                // a timeout surfaces as an exception that the catch turns into null.
                using (var client = new HttpClient())
                {
                    // A fixed SOAP 1.1 request: the header names the GetDeviceFaultState action,
                    // and the body holds an empty GetDeviceFaultState element. It takes no
                    // parameters, so every device receives the same bytes. It is sent as UTF-8
                    // with media type text/xml.
                    var content = new StringContent(@"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""><soap:Header><msg:MessageInformation xmlns:msg=""http://www.fujixerox.co.jp/2014/08/ssm/management/message""><msg:MessageExchangeType>RequestResponse</msg:MessageExchangeType><msg:MessageType>Request</msg:MessageType><msg:Action>http://www.fujixerox.co.jp/2014/08/ssm/management/devicefaultstate#GetDeviceFaultState</msg:Action><msg:From><msg:Address>http://www.fujixerox.co.jp/2014/08/ssm/management/soap/epr/client</msg:Address><msg:ReferenceParameters/></msg:From></msg:MessageInformation></soap:Header><soap:Body><dfs:GetDeviceFaultState xmlns:dfs=""http://www.fujixerox.co.jp/2014/08/ssm/management/devicefaultstate""/></soap:Body></soap:Envelope>", System.Text.Encoding.UTF8, "text/xml");
                    // Plain string concatenation builds the address, so ip may be a bare host or
                    // 'host:port'. For example, 'printer1:8080' posts to port 8080 of printer1,
                    // while a bare host uses port 80. Text that does not form a valid URI throws,
                    // and the catch returns null.
                    var result = await client.PostAsync("http://" + ip + "/ssm/Management/Anonymous/DeviceFaultState", content);
                    // Only 2xx replies are parsed. Any other status skips parsing and returns null
                    // without writing a log entry.
                    if (result.IsSuccessStatusCode)
                    {
                        // Setting the charset makes ReadAsStringAsync decode the body as UTF-8
                        // whatever the device declared. If the reply has no Content-Type header,
                        // ContentType is null, this line throws, and the method returns null
                        // through the catch.
                        result.Content.Headers.ContentType.CharSet = "utf-8";
                        // Reads the whole reply into one string and parses it. Malformed XML
                        // throws here and ends in the catch.
                        XElement xelement = XElement.Parse(await result.Content.ReadAsStringAsync());
                        List<string> errorCodes = new List<string>();
                        // The '{namespace}local' string converts to an XName. Only FailCode
                        // elements in the device fault-state namespace match, at any depth under
                        // the root; same-named elements in other namespaces are skipped.
                        foreach (var failCodeNode in xelement.Descendants("{http://www.fujixerox.co.jp/2014/08/ssm/management/devicefaultstate}" + "FailCode"))
                        {
                            // Takes only the first PrimaryChainLink under each FailCode. If a
                            // FailCode has none, FirstOrDefault yields null and reading Value
                            // throws, so the whole call returns null instead of a partial list.
                            // Order and duplicates are kept: two FailCodes each holding '093-400'
                            // give two entries.
                            errorCodes.Add(failCodeNode.Descendants("{http://www.fujixerox.co.jp/2014/08/ssm/management/devicefaultstate}" + "PrimaryChainLink").FirstOrDefault().Value);
                        }
                        // An empty list here means the device answered with a success status but
                        // listed no FailCode elements.
                        return errorCodes;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Logs the device address and the full exception text, including any inner
                // exception and stack trace. It then returns null, the same value as the
                // non-success path, so callers see a single failure result.
                logger.Error("Exception while getting Xerox ErrorCodes from device: " + ip + " ex: " + ex?.ToString());
                return null;
            }
        }
    }
}
