using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using SyteTec.Core.Models;

namespace SyteTec.Core.Database
{
    /// <summary>
    /// SQLite-Datenbank der Anwendung: Profile, Logeinträge, Metadaten-Cache und Upload-Warteschlange.
    /// </summary>
    public class BOSUtilDbContext : DbContext
    {
        public DbSet<Profile> Profiles => Set<Profile>();
        public DbSet<LogEntry> LogEntries => Set<LogEntry>();
        public DbSet<CacheEntry> CacheEntries => Set<CacheEntry>();
        public DbSet<UploadQueueEntry> UploadQueue => Set<UploadQueueEntry>();

        /// <summary>
        /// Without options the context opens bosutil.db in the BOSUtil folder under the common
        /// application data folder.
        /// </summary>
        public BOSUtilDbContext()
        {
        }

        public BOSUtilDbContext(DbContextOptions<BOSUtilDbContext> options) : base(options)
        {
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (optionsBuilder.IsConfigured) return;

            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BOSUtil");
            Directory.CreateDirectory(directory);
            optionsBuilder.UseSqlite($"Data Source={Path.Combine(directory, "bosutil.db")}");
        }

        /// <summary>
        /// Legt die Datenbank mit allen Tabellen an, solange sie noch keine Tabellen hat.
        /// </summary>
        public void MigrateSchema()
        {
            Database.EnsureCreated();
        }
    }
}
