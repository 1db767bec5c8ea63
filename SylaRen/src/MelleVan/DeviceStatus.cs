using System;

namespace MelleVan
{
    /// <summary>
    /// Bits of devices.status.
    /// </summary>
    [Flags]
    public enum DeviceStatus
    {
        Monitored = 1,
        MacError = 2,
        SnmpV2Device = 4
    }

    /// <summary>
    /// Outcome of one device's alert request; the numbers are the keys of Alerts.ErrorAlertStrings.
    /// </summary>
    public enum AlertsRequestErrorCodes
    {
        None = 0,
        Canceled = 1,
        OtherException = 2,
        PingTimeout = 3,
        MacMismatch = 4,
        MacSnmpRequestTimeout = 5,
        AlertsTableTimeout = 6
    }

    public class LocalDbEvents
    {
        public class LocalDBSaved : EventArgs
        {
            public string message;
        }

        public delegate void LocalDbSavedHandler(object sender, LocalDBSaved e);
    }
}
