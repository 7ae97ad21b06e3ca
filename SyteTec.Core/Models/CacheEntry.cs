using System;

namespace SyteTec.Core.Models
{
    /// <summary>
    /// Persistent Cache database metadata for remote files and directories.
    /// Verwaltet den Offline-Cache lokal für das Profil.
    /// </summary>
    public class CacheEntry
    {
        /// <summary>
        /// The key is a new Guid made on the client, unlike LogEntry's integer Id.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid ProfileId { get; set; }
        /// <summary>
        /// Conflict detection looks entries up by exact Path within a profile.
        /// </summary>
        public string Path { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public long Size { get; set; }
        public bool IsDirectory { get; set; }
        /// <summary>
        /// Conflict detection compares this against the local file's time.
        /// </summary>
        public DateTime LastWriteTime { get; set; }
        public DateTime CachedAt { get; set; } = DateTime.UtcNow;
    }
}
