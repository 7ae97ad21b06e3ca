/*
 * Locks a directory down so that only the local SYSTEM account and the built-in Administrators
 * group hold access rules on it, creating the directory first if needed. A fresh ACL with
 * inheritance protection replaces the existing one in a single SetAccessControl call.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.Versioning;

namespace SyteTec.Core.Security
{
    /// <summary>
    /// Erzwingt strenge Dateizugriffs-Berechtigungsregeln auf Proxy-Datenbank-Ordner!
    /// Nur das System-Konto und Administratoren dürfen Zugriff erhalten!
    /// </summary>
    public static class SecurityEnforcer
    {
        /// <summary>
        /// Erzwingt Systemkonto- und Administratoren-Berechtigungen für einen isolierten Ordner!
        /// </summary>
        [SupportedOSPlatform("windows")]
        public static void SecureDatabaseDirectory(string directoryPath)
        {
            // An empty path also throws ArgumentNullException, not ArgumentException.
            if (string.IsNullOrEmpty(directoryPath)) throw new ArgumentNullException(nameof(directoryPath));
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            var dirInfo = new DirectoryInfo(directoryPath);
            // Starting from an empty DirectorySecurity means rules already on the folder are not
            // kept. SetAccessRuleProtection(true, false) blocks inherited rules and does not copy
            // them in.
            var dirSecurity = new DirectorySecurity();

            // Deaktiviere Vererbung von Benutzerrechten!
            dirSecurity.SetAccessRuleProtection(true, false);

            // Systemkonto (NT AUTHORITY\SYSTEM) Vollzugriff!
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            // ContainerInherit with ObjectInherit and PropagationFlags.None makes the rule apply
            // to this folder, its subfolders and its files.
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                systemSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Administratoren (BUILTIN\Administrators) Vollzugriff!
            var adminSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            dirSecurity.AddAccessRule(new FileSystemAccessRule(
                adminSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Nothing changes on disk until this call writes the ACL, so the earlier steps leave
            // the folder untouched if it throws.
            dirInfo.SetAccessControl(dirSecurity);
        }
    }
}
