/*
 * Derives a lasting identifier for this machine and records the chosen network card's MAC and IPv4
 * address in the Squirrel settings. The constructor runs GetStartID once. GetStartID reads the
 * stored StartId and creates one if it is shorter than 32 characters. It then hashes either the
 * matching card's MAC or the StartId itself with CalculateMD5Hash, and saves the settings. The
 * result is exposed through identifier and can be null after an error.
 */
namespace MelleVan
{
    using Easy.Logger.Interfaces;
    using Easy.Logger;
    using System;
    using System.Linq;
    using System.Text;
    using System.Net.NetworkInformation;
    using Properties;
    using System.Net;
    using System.Security.Cryptography;

    public class AuthObj
    {
        private ILogService logService;
        private IEasyLogger logger;
        private Squirrel Settings;
        string procid, pwd;
        /// <summary>
        /// Settings and logger must be assigned before GetStartID runs, because GetStartID reads
        /// and saves Settings and writes to logger.
        /// </summary>
        public AuthObj()
        {
            Settings = Squirrel.Default;
            logService = Log4NetService.Instance;
            logger = logService.GetLogger("BravilorAPIShared.AuthObj");
                this.identifier = GetStartID();
                // A null result means GetStartID failed before any branch assigned a result, so
                // nothing is logged.
                if (this.identifier != null) 
                {
                    logger.Debug("StartID updated: " + procid + " place:" + Settings.place + " ip:" + Settings.controllerIp + " mac:" + Settings.controllerMac);
                }
        }

        public  string identifier
        {
            get { return procid; }
            set { procid = value; }
        }

        private string GetStartID()
        {
            string result = null;
            try
            {
                NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();

                NetworkInterface usenetwork = null;
                // A StartId under 32 characters, such as an empty one, is replaced. It becomes the
                // 32-character MD5 of the fastest eligible card's description. With no such card,
                // it becomes a 36-character GUID plus "-p" (38 characters), which then falls to
                // the final else branch.
                if (Settings.StartId.Length < 32)
                {
                    usenetwork = GetTheFastestNetworkCard(networks, new string[] { "virtual", "bluetooth", "loopback", "microsoft", "tap-windows" });
                    if (usenetwork != null)
                        Settings.StartId = CalculateMD5Hash(usenetwork.Description);
                    else
                        Settings.StartId = Guid.NewGuid().ToString() + "-p";
                    logger.Info("Generating new StardId - " + Settings.StartId);
                }
                if (Settings.StartId.Length == 32)
                {
                    // A 32-character StartId is treated as a hash of a card description. If no
                    // current card hashes to it, a new GUID plus "-g" replaces it and its hash
                    // becomes the result, and this branch chooses no card.
                    if (networks.Where(ni => CalculateMD5Hash(ni.Description).Equals(Settings.StartId)).Count() < 1)
                    {
                        Settings.StartId = Guid.NewGuid().ToString() + "-g";
                        result = CalculateMD5Hash(Settings.StartId);
                    }
                    else
                    {
                        // The matching card's MAC, formatted like 00-1A-2B-3C-4D-5E, is hashed, so
                        // the result follows the hardware address rather than the description.
                        usenetwork = networks.Where(ni => CalculateMD5Hash(ni.Description).Equals(Settings.StartId)).First();
                        result = CalculateMD5Hash(string.Join("-", usenetwork.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))));
                    }
                }
                else if (Settings.StartId.Length == 33 && Settings.StartId.Substring(32) == "s")
                {
                    // A 33-character StartId ending in "s" is replaced by a new GUID plus "-j",
                    // which takes the final else branch on later runs.
                    Settings.StartId = Guid.NewGuid().ToString() + "-j";
                    result = CalculateMD5Hash(Settings.StartId);
                    usenetwork = GetTheFastestNetworkCard(networks, new string[] { "virtual", "bluetooth", "loopback" });
                }
                else
                {
                    // Any other StartId, such as the 38-character GUID forms, is hashed as it is.
                    // Here the card is chosen only for the MAC and IP recorded below, using a
                    // three-term blacklist instead of the five terms used when generating.
                    usenetwork = GetTheFastestNetworkCard(networks, new string[] { "virtual", "bluetooth", "loopback" });
                    result = CalculateMD5Hash(Settings.StartId);
                }

                // Without a card, settings are saved with only the StartId change, and
                // controllerMac and controllerIp keep their old values.
                if (usenetwork == null)
                {
                    Settings.Save();
                    return result;
                }
                

                Settings.controllerMac = string.Join("-", usenetwork.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                // Each non-loopback IPv4 address overwrites the previous one, so the card's last
                // such address is kept. A card with none leaves controllerIp unchanged.
                foreach (var ip in usenetwork.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        if (!System.Net.IPAddress.IsLoopback(ip.Address))
                        {
                            Settings.controllerIp = ip.Address.ToString();
                        }
                }

                Settings.Save();
                return result;
            }
            catch (Exception ex)
            {
                // Whatever result was assigned before the failure is returned, or null if none
                // was, and Save is not reached on this path.
                logger.Warn("There was an error getting StartID: " + ex?.ToString());
                return result;
            }
        }

        /// <summary>
        /// Picks the card that is up, not of loopback type, and whose lowercased name and
        /// description contain none of the blacklist terms, taking the one with the highest
        /// reported Speed. Terms must be lowercase to match, and null comes back when no card
        /// qualifies.
        /// </summary>
        private static NetworkInterface GetTheFastestNetworkCard(NetworkInterface[] networks, string[] blacklist)
        {
            return networks.Where(
                ni => ni.OperationalStatus == OperationalStatus.Up &&
                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                !blacklist.Any(ni.Name.ToLower().Contains) &&
                     !blacklist.Any(ni.Description.ToLower().Contains)
                     )
                    .OrderByDescending(ni => ni.Speed)
                    .FirstOrDefault();
        }

        public string password
        {
            get { return Settings.password; }
            set { pwd = value; }
        }


        /// <summary>
        /// Returns the MD5 of the input's ASCII bytes as 32 uppercase hex characters, two per byte
        /// of the 16-byte hash. Non-ASCII characters are encoded as "?" first, so strings that
        /// differ only in those characters hash alike.
        /// </summary>
        public string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }

}
