/*
 * Holds the program's stored configuration as typed properties on top of the
 * ApplicationSettingsBase property store. Each getter reads the store by its own name through the
 * string indexer and casts the boxed value to the declared type, and each setter writes it back
 * under the same name. A setting that was never saved reads as its DefaultSettingValueAttribute
 * text converted to the property type. One shared instance, exposed through Default, is created
 * when the class is first used. Loading and saving go through the provider type named on the
 * class, and setters change only the in-memory value until the base class's Save is called.
 */
using System.Security.Cryptography;
using System.Configuration;
using System.Diagnostics;
using System.Configuration.Provider;

namespace MelleVan.Properties {
    /// <summary>
    /// SettingsProviderAttribute sends every property of this class to CustomSettingsProvider for
    /// loading and saving, in place of the default LocalFileSettingsProvider, so that type decides
    /// where and how the values are kept.
    /// </summary>
    [global::System.Configuration.SettingsProviderAttribute(typeof(CustomSettingsProvider))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed class Squirrel : global::System.Configuration.ApplicationSettingsBase {
        /// <summary>
        /// Built during type initialization, so every caller of Default shares this one object and
        /// its unsaved in-memory values. Synchronized marks it so the base class locks around its
        /// property value access when several threads read or write settings.
        /// </summary>
        private static Squirrel defaultInstance = ((Squirrel)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Squirrel())));
        
        /// <summary>
        /// Does no work itself. The base class loads property values from the provider lazily, the
        /// first time any setting is read.
        /// </summary>
        public Squirrel() {
        }
        
        private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
        }
        
        /// <summary>
        /// The only instance used through this class. A value set through it is visible to every
        /// other caller at once, before any save.
        /// </summary>
        public static Squirrel Default {
            get {
                return defaultInstance;
            }
        }
        
        /// <summary>
        /// Application-scoped and without a setter, so the program can only read it and user saves
        /// never write it. It comes from application configuration, or the default 'public' when
        /// none is given.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("public")]
        public string community {
            get {
                // Looks up the indexer by the exact property name. If this string and the declared
                // setting name ever differ, the base class throws because no setting by that name
                // exists.
                return ((string)(this["community"]));
            }
        }
        
        /// <summary>
        /// User-scoped, unlike community, so it can be changed and saved per user. The empty
        /// default means no value exists until one is assigned.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string broadcastAddress {
            get {
                return ((string)(this["broadcastAddress"]));
            }
            set {
                // Assigning raises the base class's SettingChanging event and changes only the
                // in-memory value. The value persists only when Save runs.
                this["broadcastAddress"] = value;
            }
        }
        
        /// <summary>
        /// Passed to and from the provider exactly as assigned. This class applies no
        /// transformation, so the provider receives whatever text the caller writes.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string password {
            get {
                return ((string)(this["password"]));
            }
            set {
                this["password"] = value;
            }
        }
        
        /// <summary>
        /// Has a non-empty default, so a fresh user profile already holds an endpoint string. It is
        /// returned as-is, trailing slash included, so any path appended by a caller starts right
        /// after that slash.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.monitoring.example/service.json/")]
        public string wsdl_url {
            get {
                return ((string)(this["wsdl_url"]));
            }
            set {
                this["wsdl_url"] = value;
            }
        }
        
        /// <summary>
        /// An integer parsed from the default text '1' on first read. This class does not fix the
        /// unit and does not check the range.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int discoveryFrequency {
            get {
                // Unboxing cast: the stored object must be an int. Any other boxed type throws
                // InvalidCastException here instead of converting.
                return ((int)(this["discoveryFrequency"]));
            }
            set {
                this["discoveryFrequency"] = value;
            }
        }
        
        /// <summary>
        /// The default text 'False' is parsed by the Boolean converter, so auto discovery counts as
        /// enabled until this is set to true.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool autoDiscoveryDisabled {
            get {
                return ((bool)(this["autoDiscoveryDisabled"]));
            }
            set {
                this["autoDiscoveryDisabled"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to 60. Like the other counts and intervals here, zero or negative values are
        /// stored without complaint.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int whatsUpFrequency {
            get {
                return ((int)(this["whatsUpFrequency"]));
            }
            set {
                this["whatsUpFrequency"] = value;
            }
        }
        
        /// <summary>
        /// An integer with default 3. Nothing here limits it to a set of log levels, so any int can
        /// be stored.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3")]
        public int loglevel {
            get {
                return ((int)(this["loglevel"]));
            }
            set {
                this["loglevel"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to True, so a profile with no stored value reads true until code sets it to
        /// false and saves.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpgradeRequired {
            get {
                return ((bool)(this["UpgradeRequired"]));
            }
            set {
                this["UpgradeRequired"] = value;
            }
        }
        
        /// <summary>
        /// Byte-typed, so stored values are limited to 0–255 by the type. The meaning of each
        /// number, including the default 1, is not defined in this class.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public byte discoveryType {
            get {
                return ((byte)(this["discoveryType"]));
            }
            set {
                this["discoveryType"] = value;
            }
        }
        
        /// <summary>
        /// ipRangeStart, ipRangeEnd and ipRange are three independent strings. This class does not
        /// check that start and end form a range or that ipRange agrees with them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ipRangeStart {
            get {
                return ((string)(this["ipRangeStart"]));
            }
            set {
                this["ipRangeStart"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ipRangeEnd {
            get {
                return ((string)(this["ipRangeEnd"]));
            }
            set {
                this["ipRangeEnd"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ipRange {
            get {
                return ((string)(this["ipRange"]));
            }
            set {
                this["ipRange"] = value;
            }
        }
        
        /// <summary>
        /// Free text with an empty default. There is no format check on assignment.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string StartId {
            get {
                return ((string)(this["StartId"]));
            }
            set {
                this["StartId"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string place {
            get {
                return ((string)(this["place"]));
            }
            set {
                this["place"] = value;
            }
        }
        
        /// <summary>
        /// controllerMac and controllerIp are stored as plain strings. This class does not check
        /// MAC or IP notation, so any text round-trips unchanged.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string controllerMac {
            get {
                return ((string)(this["controllerMac"]));
            }
            set {
                this["controllerMac"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string controllerIp {
            get {
                return ((string)(this["controllerIp"]));
            }
            set {
                this["controllerIp"] = value;
            }
        }

        /// <summary>
        /// Byte-typed mode selector with default 1. Which mode each value selects is not decided in
        /// this class.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public byte ProxyMode {
            get {
                return ((byte)(this["ProxyMode"]));
            }
            set {
                this["ProxyMode"] = value;
            }
        }
        
        /// <summary>
        /// The Proxy2 settings form their own set beside the Proxy1 ones. Proxy2 adds a credentials
        /// flag (default False) that has no Proxy1 counterpart here.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy2Address {
            get {
                return ((string)(this["Proxy2Address"]));
            }
            set {
                this["Proxy2Address"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Proxy2Credentials {
            get {
                return ((bool)(this["Proxy2Credentials"]));
            }
            set {
                this["Proxy2Credentials"] = value;
            }
        }
        
        /// <summary>
        /// Defaults to 5. It is stored as any int, with no lower bound.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int AlertFrequency {
            get {
                return ((int)(this["AlertFrequency"]));
            }
            set {
                this["AlertFrequency"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy2Username {
            get {
                return ((string)(this["Proxy2Username"]));
            }
            set {
                this["Proxy2Username"] = value;
            }
        }
        
        /// <summary>
        /// Passed through unchanged, like password. The provider receives the string exactly as
        /// assigned.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy2Password {
            get {
                return ((string)(this["Proxy2Password"]));
            }
            set {
                this["Proxy2Password"] = value;
            }
        }
        
        /// <summary>
        /// MaximumNumberOfParallelWhatsupResponses, MaximumNumberOfParallelAlertsRequests and
        /// NumberOfParallelReportCollection default to 10, 2 and 10. None has a lower bound, so 0
        /// or negative values are stored as given.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int MaximumNumberOfParallelWhatsupResponses {
            get {
                return ((int)(this["MaximumNumberOfParallelWhatsupResponses"]));
            }
            set {
                this["MaximumNumberOfParallelWhatsupResponses"] = value;
            }
        }
        
        /// <summary>
        /// The default 131072 is 128 × 1024. It is kept as an int, so the largest value it can hold
        /// is int.MaxValue.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("131072")]
        public int postBodySizeLimit {
            get {
                return ((int)(this["postBodySizeLimit"]));
            }
            set {
                this["postBodySizeLimit"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2")]
        public int MaximumNumberOfParallelAlertsRequests {
            get {
                return ((int)(this["MaximumNumberOfParallelAlertsRequests"]));
            }
            set {
                this["MaximumNumberOfParallelAlertsRequests"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int NumberOfParallelReportCollection {
            get {
                return ((int)(this["NumberOfParallelReportCollection"]));
            }
            set {
                this["NumberOfParallelReportCollection"] = value;
            }
        }
        
        /// <summary>
        /// The Proxy1 address, user name and password are three separate strings with empty
        /// defaults. This class keeps them neither together nor consistent.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy1Address {
            get {
                return ((string)(this["Proxy1Address"]));
            }
            set {
                this["Proxy1Address"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy1Username {
            get {
                return ((string)(this["Proxy1Username"]));
            }
            set {
                this["Proxy1Username"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Proxy1Password {
            get {
                return ((string)(this["Proxy1Password"]));
            }
            set {
                this["Proxy1Password"] = value;
            }
        }
        
        /// <summary>
        /// A free-text device-type list with a non-empty default. This class does no splitting or
        /// case handling of it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("versalink")]
        public string XeroxSoapAlertDeviceTypes {
            get {
                return ((string)(this["XeroxSoapAlertDeviceTypes"]));
            }
            set {
                this["XeroxSoapAlertDeviceTypes"] = value;
            }
        }

        /// <summary>
        /// Defaults to True, so this collection is on for any profile that never stored a value.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool EnableXeroxSoapAlertCollection {
            get {
                return ((bool)(this["EnableXeroxSoapAlertCollection"]));
            }
            set {
                this["EnableXeroxSoapAlertCollection"] = value;
            }
        }
        
        /// <summary>
        /// OfflineMode and AllowPlainReqs both default to False. They are read as off until
        /// something sets and saves them.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool OfflineMode {
            get {
                return ((bool)(this["OfflineMode"]));
            }
            set {
                this["OfflineMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool AllowPlainReqs {
            get {
                return ((bool)(this["AllowPlainReqs"]));
            }
            set {
                this["AllowPlainReqs"] = value;
            }
        }
        
        /// <summary>
        /// Stored as one string. The default separates its three entries with semicolons, and this
        /// class does no parsing.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1;40;86")]
        public string DefaultOidGroups {
            get {
                return ((string)(this["DefaultOidGroups"]));
            }
            set {
                this["DefaultOidGroups"] = value;
            }
        }
        
        /// <summary>
        /// SnmpRetry and SnmpTimeout both default to 5. The timeout's unit is not fixed by this
        /// class, and neither value is range-checked.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int SnmpRetry {
            get {
                return ((int)(this["SnmpRetry"]));
            }
            set {
                this["SnmpRetry"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("5")]
        public int SnmpTimeout {
            get {
                return ((int)(this["SnmpTimeout"]));
            }
            set {
                this["SnmpTimeout"] = value;
            }
        }
    }
}
