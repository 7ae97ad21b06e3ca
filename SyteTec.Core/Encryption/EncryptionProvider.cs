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

        /// <summary>
        /// Salted PBKDF2 hash (SHA-256) of a password, stored as "salt:hash" in Base64.
        /// </summary>
        public static string HashPassword(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordHashIterations, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Checks a password against a value from HashPassword; any other value never matches.
        /// </summary>
        public static bool VerifyPassword(string password, string storedHash)
        {
            string[] parts = storedHash.Split(':');
            if (parts.Length != 2) return false;
            try
            {
                byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[0]), PasswordHashIterations, HashAlgorithmName.SHA256, 32);
                return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private const int PasswordHashIterations = 100_000;
    }
}
