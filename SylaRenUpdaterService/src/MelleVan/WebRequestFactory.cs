/*
 * Sends GET and JSON POST requests through one shared HttpClient whose proxy setup is chosen by
 * Settings.ProxyMode. Before a request, the mode's entry in ProxyModes builds a new client and
 * probes it with a GET to Settings.wsdl_url if no setup has succeeded yet or the mode has changed.
 * A failed HTTP request clears ProxySuccess, so the next call repeats the setup. Mode 1 tries
 * SystemProxyStrategies in order, and mode 2 uses the configured Proxy2 address and credentials.
 */
using Easy.Logger;
using Easy.Logger.Interfaces;
using MelleVan.Properties;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;

namespace MelleVan
{
    static class WebRequestFactory
    {
        private static readonly ILogService logService;
        private static readonly IEasyLogger logger;
        private static readonly Squirrel Settings;
        /// <summary>
        /// True once a setup has passed its probe and no later request has failed with
        /// HttpRequestException.
        /// </summary>
        private static bool ProxySuccess = false;
        /// <summary>
        /// The ProxyMode the current Client was built for; a different setting forces a new setup.
        /// </summary>
        private static byte prevProxyMode = 0;
        private static HttpClientHandler ClientHandler = new HttpClientHandler { UseDefaultCredentials = true, Proxy=WebRequest.DefaultWebProxy };
        /// <summary>
        /// Null until a ProxyModes entry assigns it, so every request must pass through the setup
        /// check first.
        /// </summary>
        private static HttpClient Client;

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WinhttpCurrentUserIeProxyConfig pProxyConfig);


        /// <summary>
        /// Static field initializers, including ProxyModes and SystemProxyStrategies, run before
        /// this body. Their lambdas read logger and Settings only when invoked, and by then both
        /// are assigned.
        /// </summary>
        static WebRequestFactory()
        {
            logService = Log4NetService.Instance;
            logger = logService.GetLogger("WebRequestFactory");
            Settings = Squirrel.Default;

            if (Settings.AllowPlainReqs)
                ServicePointManager.ServerCertificateValidationCallback += RemoteCertValidate;
        }
        /// <summary>
        /// Accepts a server certificate only when there are no SSL policy errors.
        /// </summary>
        private static bool RemoteCertValidate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslpolicyerrors)
        {
            return sslpolicyerrors == System.Net.Security.SslPolicyErrors.None;
        }
        public static async Task<HttpResponseMessage> GetAsync(string url)
        {
            // The lambda ignores its parameters and reads Client only when called, after the setup
            // step may have replaced it. The caller owns the returned response and should dispose
            // it.
            return await CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(async (urlq, obj) => await Client.GetAsync(url), url, null).ConfigureAwait(false);
        }


        public static async Task<HttpResponseMessage> PostAsync(string url, object content)
        {
            // A fresh body is serialized on each call, and null content sends a POST with no body.
            return await CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(async (urlq, obj) => await Client.PostAsync(url, CreateHttpContent(content)), url, content).ConfigureAwait(false);
        }

        private static async Task<HttpResponseMessage> CreateOrUseProxyAndEnsureHttpRequestSuccessAsync(Func<string, object, Task<HttpResponseMessage>> HttpRequestFunc, string url, object content)
        {
            // Setup runs on the first request, after a failed request, or when ProxyMode changes.
            // Only keys 1 and 2 exist, so any other mode throws KeyNotFoundException. A setup that
            // throws ends the call before the request is sent.
            if (!ProxySuccess || prevProxyMode != Settings.ProxyMode)
            {

                ProxySuccess = false;
                prevProxyMode = Settings.ProxyMode;
                if (await ProxyModes[Settings.ProxyMode].Invoke() == "OK")
                    ProxySuccess = true;

            }
            prevProxyMode = Settings.ProxyMode;
            try
            {
                var response = await HttpRequestFunc(url, content).ConfigureAwait(false);
                // A non-success status throws HttpRequestException, which the catch below handles
                // like a network failure.
                response.EnsureSuccessStatusCode();
                return response;
            }
            catch(System.Net.Http.HttpRequestException ex)
            {
                // Only HttpRequestException clears ProxySuccess. A timeout, which HttpClient
                // reports as TaskCanceledException, leaves the current client in place for the
                // next call.
                logger.Error("ProxyMode " + Settings.ProxyMode + ex.Message);
                ProxySuccess = false;
                throw;
            }
         
            
        }

        static HttpContent CreateHttpContent(object content)
        {
            HttpContent httpContent = null;

            if (content != null)
            {
                var ms = new MemoryStream();
                SerializeJsonIntoStream(content, ms);
                // Serialization leaves the position at the end, so without rewinding the body
                // would be sent empty.
                ms.Seek(0, SeekOrigin.Begin);
                httpContent = new StreamContent(ms);
                httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }

            return httpContent;
        }

        static void SerializeJsonIntoStream(object value, Stream stream)
        {
            // leaveOpen is true so that disposing the writer keeps the MemoryStream usable for
            // CreateHttpContent. The UTF-8 encoding writes no byte-order mark.
            using (var sw = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
            using (var jtw = new JsonTextWriter(sw) { Formatting = Formatting.None })
            {
                var js = new JsonSerializer();
                js.Serialize(jtw, value);
                jtw.Flush();
            }
        }


        /// <summary>
        /// Reads the current user's Internet Explorer proxy string through WinHTTP. A list such as
        /// "http=p1:8080;https=p2:8443" yields the entry for the scheme of wsdl_url, here "p2:8443"
        /// for an https URL. A single value longer than three characters is returned whole;
        /// anything else gives null.
        /// </summary>
        private static string GetIeProxy()
        {
            string result = null;
            try
            {
                WinhttpCurrentUserIeProxyConfig proxyConfig;
                proxyConfig = new WinhttpCurrentUserIeProxyConfig();
                WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig);

                if (proxyConfig.Proxy != null)
                    if (proxyConfig.Proxy.Contains(";"))
                    {
                        string[] proxies = proxyConfig.Proxy.Split(';');
                        string selproxy = "";
                        if (Settings.wsdl_url.StartsWith("https"))
                        {
                            // If no entry starts with the wanted prefix, FirstOrDefault gives null
                            // and Replace throws. The catch below then logs the error and returns
                            // null.
                            selproxy = proxies.Where(w => w.StartsWith("https")).FirstOrDefault();
                            selproxy = selproxy.Replace("https=", "");
                        }
                        else
                        {
                            selproxy = proxies.Where(w => w.StartsWith("http=")).FirstOrDefault();
                            selproxy = selproxy.Replace("http=", "");
                        }


                        result = selproxy;
                    }
                    else if (proxyConfig.Proxy.Length > 3)
                        result = proxyConfig.Proxy;
                logger.Trace("WinHttpGetIEProxyConfigForCurrentUser proxy: " + proxyConfig.Proxy);
            }
            catch (Exception ex)
            {
                logger.Error("Error with WinHttpGetIEProxyConfigForCurrentUser. Exception: " + ex.Message);
                return result;
            }
            return result;
        }
        /// <summary>
        /// Maps each ProxyMode to a setup function that replaces Client and probes wsdl_url. Each
        /// function returns "OK" on success and otherwise throws.
        /// </summary>
        private static readonly Dictionary<int, Func< Task<string>>> ProxyModes =
        new Dictionary<int, Func<Task<string>>>() {
                {1, async () =>{
                        // Each strategy gets a new client with a four-minute timeout, and the
                        // first whose probe succeeds stays in Client. A failure moves on to the
                        // next strategy, except at the last one, whose exception is rethrown.
                        for (int i = 0; i < SystemProxyStrategies.Length; i++)
                        {
                            try
                            {
                                Client = new HttpClient(SystemProxyStrategies[i]()) { Timeout = TimeSpan.FromMinutes(4) };
                                (await Client.GetAsync(Settings.wsdl_url).ConfigureAwait(false)).EnsureSuccessStatusCode();
                                return "OK";

                            }

                            catch (Exception ex)
                            {
                                logger.Warn("SystemProxyStrategies level: " + i + " Exception: " + ex.Message);
                                if (SystemProxyStrategies.Length - 1 == i)
                                    throw;
                            }

                        }
                        return "OK";
                    }
                },
                {2, async ()=> {
                        // A blank Proxy2Address means a direct connection with proxy use turned
                        // off.
                        if (Settings.Proxy2Address.Trim() != "")
                        { 
                            WebProxy proxy = new WebProxy(Settings.Proxy2Address);
                        // Credentials are attached only when Proxy2Credentials is false and a
                        // username is stored. A blank stored password becomes an empty string
                        // instead of being decrypted. Any decryption error becomes an exception
                        // with the message NOCRED2.
                        if (!Settings.Proxy2Credentials && Settings.Proxy2Username != "")
                        {
                            try
                            {
                                    proxy.Credentials = new NetworkCredential(Crypto.DecryptStringAES(Settings.Proxy2Username, "SETTINGS_KEY_PLACEHOLDER"), Settings.Proxy2Password != "" ? Crypto.DecryptStringAES(Settings.Proxy2Password, "SETTINGS_KEY_PLACEHOLDER") : "");
                            }
                            catch (Exception ex)
                            {
                                logger.Error("Trying to use proxy mode 2. Exception while loading credentials. Exception: " + ex);
                                throw new Exception("NOCRED2");
                            }
                        }

                        ClientHandler = new HttpClientHandler
                        {
                            Proxy = proxy
                        };
                        }
                        else
                        {
                            ClientHandler = new HttpClientHandler
                            {
                                UseProxy = false,
                                Proxy = null
                            };
                        }


                        Client = new HttpClient(ClientHandler) { Timeout = TimeSpan.FromMinutes(4) };
                        (await Client.GetAsync(Settings.wsdl_url).ConfigureAwait(false)).EnsureSuccessStatusCode();
                        return "OK";
                        }
                }
            };

        /// <summary>
        /// Mode 1 tries these in order: a direct connection, a handler with default settings, an
        /// explicit proxy, then the same proxy with stored credentials.
        /// </summary>
        private static readonly Func<HttpClientHandler>[] SystemProxyStrategies =
        {
            () => new HttpClientHandler
            {
                UseProxy = false,
                Proxy = null,
            },
            () => new HttpClientHandler
            {

            },
            () => new HttpClientHandler
            {
                Proxy = new WebProxy(Settings.Proxy1Address.Length>3 && Settings.Proxy1Address != Settings.wsdl_url ? Settings.Proxy1Address : GetIeProxy()),
            },
            () => {
                // Proxy1Address is used when it is longer than three characters and differs from
                // wsdl_url; otherwise the proxy comes from GetIeProxy.
                WebProxy proxy = new WebProxy(Settings.Proxy1Address.Length > 3 && Settings.Proxy1Address != Settings.wsdl_url ? Settings.Proxy1Address : GetIeProxy());
                // Without a username, this strategy behaves like the previous one. A decryption
                // error surfaces as NOCRED1, which mode 1 logs and rethrows because this is the
                // last strategy.
                if (Settings.Proxy1Username != "")
                {
                    try
                    {
                        proxy.Credentials = new NetworkCredential(Crypto.DecryptStringAES(Settings.Proxy1Username, "SETTINGS_KEY_PLACEHOLDER"), Settings.Proxy1Password != "" ? Crypto.DecryptStringAES(Settings.Proxy1Password, "SETTINGS_KEY_PLACEHOLDER") : "");
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Trying to use proxy mode 1. Exception while loading credentials from Settings. Exception: " + ex);
                        throw new Exception("NOCRED1");
                    }
                }
                return new HttpClientHandler
                {
                    Proxy = proxy,
                };

            }
        };
    }
}
