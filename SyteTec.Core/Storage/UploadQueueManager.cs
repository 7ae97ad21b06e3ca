/*
 * Keeps a database-backed queue of files waiting to be uploaded. It also makes two decisions
 * around an upload: whether to rename it as a conflict copy, and which bandwidth cap to apply.
 * Every method opens its own short-lived BOSUtilDbContext, so entities returned by one call are
 * detached, and later calls do not save changes made to them. An entry moves through the status
 * strings Pending, Uploading, Completed and Failed, and Failed entries are returned again with the
 * pending ones for retry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SyteTec.Core.Database;
using SyteTec.Core.Models;

namespace SyteTec.Core.Storage
{
    /// <summary>
    /// Zuständig für die Warteschlange temporärer Uploads in die Cloud,
    /// Konflikterkennung, Fortschrittsverfolgung
    /// sowie Datensparkurven (Drosselung).
    /// </summary>
    public class UploadQueueManager
    {
        /// <summary>
        /// Null when the parameterless constructor was used; CreateContext then falls back to the
        /// context's own default configuration.
        /// </summary>
        private readonly DbContextOptions<BOSUtilDbContext>? _dbOptions;

        public UploadQueueManager() { }

        public UploadQueueManager(DbContextOptions<BOSUtilDbContext> dbOptions)
        {
            _dbOptions = dbOptions;
        }

        private BOSUtilDbContext CreateContext() => _dbOptions != null ? new BOSUtilDbContext(_dbOptions) : new BOSUtilDbContext();

        /// <summary>
        /// Reiht einen temporären Lokalen Upload in die persistente Queue ein.
        /// </summary>
        public async Task<UploadQueueEntry> EnqueueUploadAsync(Guid profileId, string localTempFilePath, string remotePath, long totalBytes)
        {
            // Only the two paths are checked; totalBytes is stored as given.
            if (string.IsNullOrEmpty(localTempFilePath)) throw new ArgumentException("Local temporary file path cannot be empty.", nameof(localTempFilePath));
            if (string.IsNullOrEmpty(remotePath)) throw new ArgumentException("Remote destination path cannot be empty.", nameof(remotePath));

            using var db = CreateContext();
            var entry = new UploadQueueEntry
            {
                ProfileId = profileId,
                LocalTempFilePath = localTempFilePath,
                RemotePath = remotePath,
                TotalBytes = totalBytes,
                BytesUploaded = 0,
                Status = "Pending",
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            db.UploadQueue.Add(entry);
            await db.SaveChangesAsync();
            return entry;
        }

        /// <summary>
        /// Ruft alle aktiven/ausstehenden Upload-Einträge ab.
        /// </summary>
        public async Task<List<UploadQueueEntry>> GetPendingUploadsAsync(Guid profileId)
        {
            using var db = CreateContext();
            // Failed entries count as pending so they get retried, while Uploading and Completed
            // are excluded. The oldest CreatedAt comes first.
            return await db.UploadQueue
                .Where(e => e.ProfileId == profileId && (e.Status == "Pending" || e.Status == "Failed"))
                .OrderBy(e => e.CreatedAt)
                .ToListAsync();
        }

        /// <summary>
        /// Aktualisiert den Upload-Fortschritt eines Eintrags.
        /// </summary>
        public async Task UpdateUploadProgressAsync(int entryId, long bytesUploaded)
        {
            using var db = CreateContext();
            // An unknown entryId is ignored silently, here and in the two Mark methods.
            var entry = await db.UploadQueue.FindAsync(entryId);
            if (entry != null)
            {
                entry.BytesUploaded = bytesUploaded;
                // Any progress report moves the entry to Uploading, including one for an entry
                // that had Failed.
                entry.Status = "Uploading";
                entry.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Markiert einen Upload-Eintrag als erfolgreich abgeschlossen.
        /// </summary>
        public async Task MarkUploadCompletedAsync(int entryId)
        {
            using var db = CreateContext();
            var entry = await db.UploadQueue.FindAsync(entryId);
            if (entry != null)
            {
                entry.Status = "Completed";
                entry.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Markiert einen Upload-Eintrag als fehlgeschlagen.
        /// </summary>
        public async Task MarkUploadFailedAsync(int entryId, string errorMessage)
        {
            using var db = CreateContext();
            var entry = await db.UploadQueue.FindAsync(entryId);
            if (entry != null)
            {
                entry.Status = "Failed";
                entry.ErrorMessage = errorMessage;
                // RetryCount counts failures, not attempts, and nothing here caps it.
                entry.RetryCount += 1;
                entry.UpdatedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Ermittelt den Zielpfad vor dem Upload.
        /// Ist die zwischengespeicherte Remote-Datei neuer als die lokale Datei, wird ein Konflikt-Dateiname mit dem PC-Namen geliefert.
        /// </summary>
        public async Task<string> ResolveUploadConflictPathAsync(Guid profileId, string remotePath, DateTime localFileLastWriteTime, string? pcName = "")
        {
            using var db = CreateContext();
            var profile = await db.Profiles.FindAsync(profileId);
            // With no such profile, or with conflict files disabled, the path is returned
            // unchanged.
            if (profile == null) return remotePath;

            if (!profile.CreateConflictFiles)
            {
                return remotePath;
            }

            // The remote timestamp comes from the local cache table, not from the server, and a
            // conflict needs it to be strictly newer. An equal time or a missing cache row keeps
            // the original path.
            var cacheEntry = await db.CacheEntries.FirstOrDefaultAsync(c => c.ProfileId == profileId && c.Path == remotePath);
            if (cacheEntry != null && cacheEntry.LastWriteTime > localFileLastWriteTime)
            {
                // Konflikt detektiert! Remote-Datei ist neuer als lokale Upload-Datei!
                if (string.IsNullOrEmpty(pcName))
                {
                    pcName = Environment.MachineName;
                }

                string directory = Path.GetDirectoryName(remotePath) ?? "";
                string filename = Path.GetFileNameWithoutExtension(remotePath);
                string extension = Path.GetExtension(remotePath);

                // Example: "/docs/report.txt" with pcName "PC1" gives "/docs/report (Konflikt von
                // PC1).txt". The Replace turns backslashes that GetDirectoryName and Combine
                // produce on Windows back into forward slashes. A bare "report.txt" has an empty
                // directory, so only the new name is returned.
                string conflictFilename = $"{filename} (Konflikt von {pcName}){extension}";
                return string.IsNullOrEmpty(directory)
                    ? conflictFilename
                    : Path.Combine(directory, conflictFilename).Replace("\\", "/");
            }

            return remotePath;
        }

        /// <summary>
        /// Berechnet den aktuellen Drosselungs-/Bitrate-Wert (KBit/s) basierend auf der aktuellen Latenz
        /// des NetworkMonitor (Dynamische Datensparkurven).
        /// </summary>
        public async Task<int> CalculateThrottledUploadSpeedAsync(Guid profileId, double currentLatencyMs)
        {
            using var db = CreateContext();
            var profile = await db.Profiles.FindAsync(profileId);
            if (profile == null) return 0;

            // Without AutoBandwidth, the profile's fixed limit is returned as stored; a missing
            // profile yields 0 above.
            int speedLimitKbps = profile.BandwidthLimitKbps;

            if (profile.AutoBandwidth)
            {
                // The thresholds are strict: 200 ms gives 128, 100 ms gives 512, and exactly 75 ms
                // gives 2000 Kbit/s. The latency comes from the caller; this method does not read
                // it from a monitor.
                if (currentLatencyMs > 150)
                {
                    // Netzwerk gestresst -> stark drosseln
                    speedLimitKbps = 128;
                }
                else if (currentLatencyMs > 75)
                {
                    // Netzwerk mittelmäßig -> moderat drosseln
                    speedLimitKbps = 512;
                }
                else
                {
                    // Netzwerk schnell -> volle Performance
                    speedLimitKbps = 2000;
                }
            }

            return speedLimitKbps;
        }
    }
}
