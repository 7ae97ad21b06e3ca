/*
 * Tests MetadataCacheManager on a fresh SQLite file for each test class instance. Two random
 * profile ids show that entries do not leak between profiles. The cases cover path spellings on
 * lookup and update, listing a folder's direct children, removing a folder with its subtree, and
 * clearing the cache of one profile only.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SyteTec.Core.Storage;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class MetadataCacheManagerTests : IDisposable
    {
        private readonly TestDatabase _db = new TestDatabase();
        private readonly MetadataCacheManager _cache;
        private readonly Guid _profileA = Guid.NewGuid();
        private readonly Guid _profileB = Guid.NewGuid();

        public MetadataCacheManagerTests()
        {
            _cache = new MetadataCacheManager(_db.Options);
        }

        public void Dispose() => _db.Dispose();

        [Fact]
        public async Task EntriesAreFoundByAnyPathSpellingAndUpdatedPerProfile()
        {
            var written = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            // The same path is stored under two profiles with different sizes, so the later
            // asserts can tell them apart by 100 versus 999.
            await _cache.AddOrUpdateEntryAsync(_profileA, "/docs/report.pdf", "report.pdf", 100, false, written);
            await _cache.AddOrUpdateEntryAsync(_profileB, "/docs/report.pdf", "report.pdf", 999, false, written);

            // A backslash spelling without a leading slash and a spelling with a trailing slash
            // must both find the entry stored as /docs/report.pdf.
            var byBackslash = await _cache.GetEntryAsync(_profileA, "docs\\report.pdf");
            var byTrailingSlash = await _cache.GetEntryAsync(_profileA, "/docs/report.pdf/");
            Assert.NotNull(byBackslash);
            Assert.Equal(byBackslash!.Id, byTrailingSlash!.Id);
            Assert.Equal(100, byBackslash.Size);

            // This path has no leading slash, yet it must update the existing row and keep its Id
            // instead of adding a second row.
            await _cache.AddOrUpdateEntryAsync(_profileA, "docs/report.pdf", "report.pdf", 250, false, written.AddHours(1));
            var updated = await _cache.GetEntryAsync(_profileA, "/docs/report.pdf");
            Assert.Equal(byBackslash.Id, updated!.Id);
            Assert.Equal(250, updated.Size);
            Assert.Equal(written.AddHours(1), updated.LastWriteTime);
            Assert.Equal(999, (await _cache.GetEntryAsync(_profileB, "/docs/report.pdf"))!.Size);
        }

        [Fact]
        public async Task DirectoryListsOnlyItsDirectChildren()
        {
            foreach (var path in new[] { "/docs", "/docs/a.txt", "/docs/sub", "/docs/sub/deep.txt", "/docsx/other.txt" })
            {
                // Paths without a dot are stored as directories. The name argument simply repeats
                // the path.
                await _cache.AddOrUpdateEntryAsync(_profileA, path, path, 1, !path.Contains('.'), DateTime.UtcNow);
            }

            // Only /docs/a.txt and /docs/sub are direct children. /docs/sub/deep.txt lies one
            // level deeper, and /docsx/other.txt only shares the text prefix, so the match must go
            // by path segment.
            var children = await _cache.GetDirectoryContentsAsync(_profileA, "/docs/");
            Assert.Equal(new[] { "/docs/a.txt", "/docs/sub" }, children.Select(e => e.Path).OrderBy(p => p));

            // At the root only /docs is listed. /docsx has no entry of its own, and its file is
            // not a direct child of the root.
            var root = await _cache.GetDirectoryContentsAsync(_profileA, "/");
            Assert.Equal(new[] { "/docs" }, root.Select(e => e.Path));
        }

        [Fact]
        public async Task RemovingAFolderTakesItsSubtreeAndClearingKeepsOtherProfiles()
        {
            foreach (var path in new[] { "/docs", "/docs/sub/deep.txt", "/docsx/other.txt" })
            {
                await _cache.AddOrUpdateEntryAsync(_profileA, path, path, 1, false, DateTime.UtcNow);
            }
            await _cache.AddOrUpdateEntryAsync(_profileB, "/docs/sub/deep.txt", "deep.txt", 1, false, DateTime.UtcNow);

            // Removing /docs must also take /docs/sub/deep.txt. It must keep /docsx/other.txt and
            // profile B's entry at the same path.
            await _cache.RemoveEntryAsync(_profileA, "/docs");
            Assert.Null(await _cache.GetEntryAsync(_profileA, "/docs"));
            Assert.Null(await _cache.GetEntryAsync(_profileA, "/docs/sub/deep.txt"));
            Assert.NotNull(await _cache.GetEntryAsync(_profileA, "/docsx/other.txt"));
            Assert.NotNull(await _cache.GetEntryAsync(_profileB, "/docs/sub/deep.txt"));

            // Clearing works per profile: profile B's entry survives.
            await _cache.ClearCacheAsync(_profileA);
            Assert.Null(await _cache.GetEntryAsync(_profileA, "/docsx/other.txt"));
            Assert.NotNull(await _cache.GetEntryAsync(_profileB, "/docs/sub/deep.txt"));
        }
    }
}
