/*
 * Declares the managed layout of the native structure that receives the current user's Internet
 * Explorer proxy settings.
 */
using System.Runtime.InteropServices;

namespace MelleVan
{
    /// <summary>
    /// WINHTTP_CURRENT_USER_IE_PROXY_CONFIG, filled by winhttp.dll's WinHttpGetIEProxyConfigForCurrentUser.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WinhttpCurrentUserIeProxyConfig
    {
        /// <summary>
        /// Marshalled as the 4-byte Win32 BOOL. Field order must match the native structure.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool AutoDetect;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string AutoConfigUrl;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Proxy;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ProxyBypass;
    }
}
