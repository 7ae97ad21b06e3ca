using System;

namespace SyteTec.Core.Models
{
    /// <summary>
    /// Ein Cloud-Laufwerksprofil: Serveradresse, Zugangsdaten und Laufwerkseinstellungen.
    /// </summary>
    public class Profile
    {
        /// <summary>
        /// The key is a new Guid made on the client, as CacheEntry's.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string VolumeLabel { get; set; } = string.Empty;
        public string CloudProvider { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        /// <summary>
        /// "SFTP" is checked over TCP and SSH; anything else over HTTP or HTTPS.
        /// </summary>
        public string Protocol { get; set; } = string.Empty;
        public string TlsVersion { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// DPAPI-protected password as base64 text.
        /// </summary>
        public string EncryptedPassword { get; set; } = string.Empty;
        public string? OAuthRefreshToken { get; set; }
        public char DriveLetter { get; set; }
        public int Port { get; set; }
        public int BandwidthLimitKbps { get; set; }
        /// <summary>
        /// Every stage of the connection check takes its timeout from this value.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
        public bool IsReadOnly { get; set; }
        public bool UseSsl { get; set; }
        public bool AutoBandwidth { get; set; }
        public bool MountAsLocalDisk { get; set; }
        public bool CreateConflictFiles { get; set; }
        public bool IsActive { get; set; }
        public bool IsGlobalMount { get; set; }
        public bool TrustSelfSignedCert { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }
}
