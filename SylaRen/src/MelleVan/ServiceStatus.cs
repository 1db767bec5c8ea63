/*
 * Holds the service's state for display: server and authentication health, plus for the discovery,
 * whatsup, report collection and alert tasks whether each runs and when it next runs. Only the
 * server and auth flags are set here, from an API response.
 */
using System;
using System.Linq;

namespace MelleVan
{
    public class ServiceStatus
    {
        public bool ServerOk { get; set; }
        public bool AuthOk { get; set; }
        public bool UnknownServerState { get; set; }
        public bool DiscoveryRunning { get; set; }
        public DateTime? NextDiscoveryTime { get; set; }
        public bool WhatsupRunning { get; set; }
        public DateTime? NextWhatsupTime { get; set; }
        public string LastWhatsupTask { get; set; }
        public bool ReportCollectionRunning { get; set; }
        public DateTime? NextReportCollectionTime { get; set; }
        public bool AlertsRunning { get; set; }
        public DateTime? NextAlertsTime { get; set; }

        public void SetServerAndAuthStatusBasedOnResponse(BravilorAPIShared.IEPRCJsonAPIResponse serverResponse)
        {
            // A badresult containing BADCRED, NOCRED or CONNEXP as a substring marks the server
            // unreachable, and the method returns without touching AuthOk.
            var unreachableStateStrings = new string[] { "BADCRED", "NOCRED", "CONNEXP" };

            //Server problems
            if (serverResponse.badresult != null && unreachableStateStrings.Any(serverResponse.badresult.Contains))
            {
                ServerOk = false;
                return;
            }

            //Server ok +/- Auth missing
            if (serverResponse.result == "NOPASSWORD")
            {
                ServerOk = true;
                AuthOk = false;
                return;
            }
            // The check ignores case: a result of "Auth Error" gives ServerOk true and AuthOk
            // false, while a null result skips this check and falls through to both true.
            if (serverResponse.result?.ToLower().Contains("error") == true)
            {
                ServerOk = true;
                AuthOk = false;
                return;
            }

            //Server ok and auth ok
            ServerOk = true;
            AuthOk = true;
            return;
        }
    }
}
