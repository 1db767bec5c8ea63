using Easy.Logger;
using Easy.Logger.Interfaces;
using log4net.Core;
using MelleVan.Properties;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MelleVan
{
    /// <summary>
    /// Server calls shared by SylaRen and its updater: every call is a POST of JSON to wsdl_url + action.
    /// </summary>
    public static class BravilorAPIShared
    {
        private static readonly IEasyLogger logger = Log4NetService.Instance.GetLogger("BravilorAPIShared");

        public static readonly AuthObj AuthObj = new AuthObj();

        /// <summary>
        /// Settings' loglevel (set by the server's syncSettings) to the log4net level.
        /// </summary>
        public static readonly Dictionary<int, Level> loglevelDictionary = new Dictionary<int, Level>
        {
            { 0, Level.Off }, { 1, Level.Error }, { 2, Level.Warn }, { 3, Level.Info }, { 4, Level.Debug }, { 5, Level.All }
        };

        public interface IEPRCJsonAPIResponse
        {
            string result { get; set; }
            string badresult { get; set; }
            string error { get; set; }
        }

        public class GeneralResponse : IEPRCJsonAPIResponse
        {
            public string result { get; set; }
            public string badresult { get; set; }
            public string error { get; set; }
        }

        public class SayRogerResponse : GeneralResponse { }

        public class UpdateClientResponse : GeneralResponse
        {
            public bool update { get; set; }
            public string version { get; set; }
            public string downloadUrl { get; set; }
        }

        /// <summary>
        /// When the request fails, the answer is a new T whose badresult tells why: NOCRED / NOCRED2
        /// (stored proxy credentials unreadable, proxy mode 1 / 2), BADCRED / BADCRED2 (the proxy
        /// refused them, 407), CONNEXP (anything else: the server was not reached or answered badly,
        /// an empty answer included).
        /// </summary>
        public static async Task<T> PostBRAVILORGetJson<T>(string action, object body) where T : IEPRCJsonAPIResponse, new()
        {
            try
            {
                using (HttpResponseMessage response = await WebRequestFactory.PostAsync(Squirrel.Default.wsdl_url + action, body).ConfigureAwait(false))
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false))
                        ?? throw new Exception("The answer holds no JSON object.");
            }
            catch (Exception ex)
            {
                string badresult = ex.Message == "NOCRED1" ? "NOCRED" : ex.Message == "NOCRED2" ? "NOCRED2"
                    : ex.Message.Contains("407") ? (Squirrel.Default.ProxyMode == 2 ? "BADCRED2" : "BADCRED")
                    : "CONNEXP";
                logger.Warn("Request " + action + " failed: " + badresult + " Exception: " + ex.Message);
                return new T { badresult = badresult };
            }
        }

        public static Task<SayRogerResponse> sayRogerAsync(string taskId)
        {
            return PostBRAVILORGetJson<SayRogerResponse>("sayRoger", new { password = AuthObj, taskId });
        }

        public static Task<GeneralResponse> sayNegativeAsync(string taskId)
        {
            return PostBRAVILORGetJson<GeneralResponse>("sayNegative", new { password = AuthObj, taskId });
        }

        public static Task<GeneralResponse> notificationFromControllerAsync(string message)
        {
            return PostBRAVILORGetJson<GeneralResponse>("notificationFromController", new { password = AuthObj, message });
        }

        public static Task<UpdateClientResponse> UpdateClientAsync(Version version, string dotnetVersion)
        {
            return PostBRAVILORGetJson<UpdateClientResponse>("updateClient", new { password = AuthObj, version = version.ToString(), dotnetVersion });
        }

        /// <summary>
        /// The installed .NET Framework 4.5+ version from the registry's Release value; the runtime
        /// version where that is missing (Mono).
        /// </summary>
        public static string GetDotNetFrameworkVersion()
        {
            using (RegistryKey ndpKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\\"))
            {
                int release = ndpKey?.GetValue("Release") is int r ? r : 0;
                return release >= 528040 ? "4.8" : release >= 461808 ? "4.7.2" : release >= 461308 ? "4.7.1" : release >= 460798 ? "4.7"
                    : release >= 394802 ? "4.6.2" : release >= 394254 ? "4.6.1" : release >= 393295 ? "4.6" : release >= 379893 ? "4.5.2"
                    : release >= 378675 ? "4.5.1" : release >= 378389 ? "4.5" : Environment.Version.ToString();
            }
        }
    }
}
