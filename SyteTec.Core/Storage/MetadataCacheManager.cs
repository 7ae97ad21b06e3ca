/*
 * Keeps a per-profile cache of file and directory metadata in a database through Entity Framework
 * Core, keyed by a profile id and a normalized path. Each method that takes a path runs it through
 * NormalizePath first, so lookups, upserts and deletes all compare the same canonical form. Every
 * operation opens its own context via CreateContext and disposes it before returning. Removing a
 * path also removes everything stored beneath it by prefix match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SyteTec.Core.Database;
using SyteTec.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace SyteTec.Core.Storage
{
    public class MetadataCacheManager
    {
        /// <summary>
        /// Null when the parameterless constructor is used, in which case CreateContext falls back
        /// to the context's own parameterless constructor.
        /// </summary>
        private readonly DbContextOptions<BOSUtilDbContext>? _dbOptions;

        public MetadataCacheManager()
        {
        }

        public MetadataCacheManager(DbContextOptions<BOSUtilDbContext> dbOptions)
        {
            _dbOptions = dbOptions;
        }

        /// <summary>
        /// Each call gets a fresh context that the caller disposes, so change tracking never spans
        /// two operations.
        /// </summary>
        private BOSUtilDbContext CreateContext()
        {
            return _dbOptions != null ? new BOSUtilDbContext(_dbOptions) : new BOSUtilDbContext();
        }

        public async Task<CacheEntry?> GetEntryAsync(Guid profileId, string path)
        {
            // A null or empty path yields null here rather than the root entry that NormalizePath
            // would map it to.
            if (string.IsNullOrEmpty(path)) return null;
            string normalizedPath = NormalizePath(path);

            using var db = CreateContext();
            return await db.CacheEntries
                .FirstOrDefaultAsync(e => e.ProfileId == profileId && e.Path == normalizedPath);
        }

        public async Task<List<CacheEntry>> GetDirectoryContentsAsync(Guid profileId, string parentPath)
        {
            string normalizedParent = NormalizePath(parentPath);
            // Root already ends in "/". Any other path gets a trailing slash so that "/a" matches
            // "/a/x" but not the sibling "/ab".
            if (!normalizedParent.EndsWith("/"))
            {
                normalizedParent += "/";
            }

            using var db = CreateContext();
            // This database filter returns all descendants at any depth. Only the direct children
            // are picked out in memory below.
            var entries = await db.CacheEntries
                .Where(e => e.ProfileId == profileId && e.Path.StartsWith(normalizedParent))
                .ToListAsync();

            // Keeps an entry only if the part after the parent prefix has no slash. For example,
            // with parent "/a/", "/a/x" has remainder "x" and is kept, while "/a/x/y" has
            // remainder "x/y" and is dropped.
            return entries.Where(e => {
                string rel = e.Path.Substring(normalizedParent.Length);
                return !rel.Contains('/');
            }).ToList();
        }

        public async Task AddOrUpdateEntryAsync(Guid profileId, string path, string name, long size, bool isDirectory, DateTime lastWriteTime)
        {
            if (string.IsNullOrEmpty(path)) return;
            string normalizedPath = NormalizePath(path);

            using var db = CreateContext();
            var existing = await db.CacheEntries.FirstOrDefaultAsync(e => e.ProfileId == profileId && e.Path == normalizedPath);

            // An existing row keeps its original Name. Only size, kind, write time and CachedAt
            // are overwritten.
            if (existing != null)
            {
                existing.Size = size;
                existing.IsDirectory = isDirectory;
                existing.LastWriteTime = lastWriteTime;
                existing.CachedAt = DateTime.UtcNow;
                db.Entry(existing).State = EntityState.Modified;
            }
            else
            {
                var entry = new CacheEntry
                {
                    ProfileId = profileId,
                    Path = normalizedPath,
                    Name = name,
                    Size = size,
                    IsDirectory = isDirectory,
                    LastWriteTime = lastWriteTime,
                    CachedAt = DateTime.UtcNow
                };
                db.CacheEntries.Add(entry);
            }

            await db.SaveChangesAsync();
        }

        public async Task RemoveEntryAsync(Guid profileId, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string normalizedPath = NormalizePath(path);

            using var db = CreateContext();
            var entry = await db.CacheEntries.FirstOrDefaultAsync(e => e.ProfileId == profileId && e.Path == normalizedPath);
            // Descendants are still removed even when no row exists for the path itself.
            if (entry != null)
            {
                db.CacheEntries.Remove(entry);
            }

            // Matching on path + "/" removes "/a/x" below "/a" but leaves the sibling "/ab" in
            // place; root "/" already ends in the slash.
            string prefix = normalizedPath.EndsWith("/") ? normalizedPath : normalizedPath + "/";
            var children = await db.CacheEntries.Where(e => e.ProfileId == profileId && e.Path.StartsWith(prefix)).ToListAsync();
            if (children.Any())
            {
                db.CacheEntries.RemoveRange(children);
            }

            await db.SaveChangesAsync();
        }

        public async Task ClearCacheAsync(Guid profileId)
        {
            using var db = CreateContext();
            var entries = await db.CacheEntries.Where(e => e.ProfileId == profileId).ToListAsync();
            db.CacheEntries.RemoveRange(entries);
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Example: " dir\sub\ " becomes "dir/sub/" after the replace and trim, then "/dir/sub/"
        /// after the leading slash is added, then "/dir/sub" once the trailing slash is removed.
        /// </summary>
        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "/";
            
            // Flatten to forward slashes and trim whitespace
            string norm = path.Replace('\\', '/').Trim();

            // Ensure it's well formed starting from root '/'
            if (!norm.StartsWith("/"))
            {
                norm = "/" + norm;
            }

            // Remove a trailing slash (except root)
            if (norm.Length > 1 && norm.EndsWith("/"))
            {
                norm = norm.Substring(0, norm.Length - 1);
            }

            return norm;
        }
    }
}
