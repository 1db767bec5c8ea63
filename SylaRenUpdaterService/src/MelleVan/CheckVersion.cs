using System;
using System.Reflection;

namespace MelleVan
{
    /// <summary>
    /// The version of the running program (one installer ships SylaRen and its updater together).
    /// </summary>
    public class CheckVersion
    {
        public Version SylaRenVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version;
    }
}
