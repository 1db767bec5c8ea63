// Stand-in for AdysTech.CredentialManager: the Windows credential store does not exist here, so
// GetCredentials finds no stored credential and returns null, as the store does for a missing entry.
using System.Net;

namespace AdysTech.CredentialManager
{
    public static class CredentialManager
    {
        public enum CredentialType : uint
        {
            Generic = 1,
            Windows = 2,
        }

        public static NetworkCredential GetCredentials(string target, CredentialType type = CredentialType.Generic)
        {
            return null;
        }
    }
}
