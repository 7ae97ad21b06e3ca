using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace SyteTec.Core.Encryption
{
    /// <summary>
    /// Schützt Passwörter mit DPAPI und speichert sie als Base64-Text.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class EncryptionProvider
    {
        public static string EncryptDpapi(string plainText, DataProtectionScope scope)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText), null, scope);
            return Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Outside Windows ProtectedData throws PlatformNotSupportedException.
        /// </summary>
        public static string DecryptDpapi(string encrypted, DataProtectionScope scope)
        {
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, scope);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
