/*
 * Tests UploadQueueManager against a SQLite file for each test class instance. It covers an
 * upload's path through the pending, partly uploaded, failed and completed states, the check on
 * the local path, conflict names when the cached remote file is newer, and the upload speed
 * allowed for a given latency. Conflict and throttling tests first store their profiles, because
 * those methods read CreateConflictFiles, AutoBandwidth and BandwidthLimitKbps by profile Id.
 */
using System;
using System.Threading.Tasks;
using SyteTec.Core.Models;
using SyteTec.Core.Storage;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class UploadQueueManagerTests : IDisposable
    {
        private readonly TestDatabase _db = new TestDatabase();
        private readonly UploadQueueManager _queue;

        public UploadQueueManagerTests()
        {
            _queue = new UploadQueueManager(_db.Options);
        }

        public void Dispose() => _db.Dispose();

        /// <summary>
        /// Builds a profile with only the settings a test needs and saves it, so the queue can look
        /// the profile up by its Id.
        /// </summary>
        private Profile AddProfile(Action<Profile> configure)
        {
            var profile = new Profile { Name = "Team" };
            configure(profile);
            using var db = _db.Open();
            db.Profiles.Add(profile);
            db.SaveChanges();
            return profile;
        }

        [Fact]
        public async Task UploadGoesThroughProgressFailureAndCompletion()
        {
            // Queueing an upload works with a profile id that has no row in the database.
            var profileId = Guid.NewGuid();
            var entry = await _queue.EnqueueUploadAsync(profileId, "/tmp/upload.tmp", "/docs/report.pdf", 2048);
            Assert.Equal(entry.Id, Assert.Single(await _queue.GetPendingUploadsAsync(profileId)).Id);

            // Once bytes have been reported as uploaded, the entry no longer counts as pending.
            await _queue.UpdateUploadProgressAsync(entry.Id, 1024);
            Assert.Empty(await _queue.GetPendingUploadsAsync(profileId));

            // A failure makes the entry pending again with status "Failed". It counts one retry,
            // keeps the message, and keeps the 1024 bytes already uploaded.
            await _queue.MarkUploadFailedAsync(entry.Id, "Verbindung verloren");
            var failed = Assert.Single(await _queue.GetPendingUploadsAsync(profileId));
            Assert.Equal("Failed", failed.Status);
            Assert.Equal(1, failed.RetryCount);
            Assert.Equal("Verbindung verloren", failed.ErrorMessage);
            Assert.Equal(1024, failed.BytesUploaded);

            // A completed entry leaves the pending list, but its row stays in the table with
            // status "Completed".
            await _queue.MarkUploadCompletedAsync(entry.Id);
            Assert.Empty(await _queue.GetPendingUploadsAsync(profileId));
            using var db = _db.Open();
            Assert.Equal("Completed", db.UploadQueue.Find(entry.Id)!.Status);
        }

        [Fact]
        public async Task EnqueueRejectsAnEmptyLocalPath()
        {
            await Assert.ThrowsAsync<ArgumentException>(() => _queue.EnqueueUploadAsync(Guid.NewGuid(), "", "/docs/report.pdf", 1));
        }

        [Fact]
        public async Task NewerCachedRemoteFileGivesAConflictPath()
        {
            var local = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
            var withConflicts = AddProfile(p => p.CreateConflictFiles = true);
            var withoutConflicts = AddProfile(p => p.CreateConflictFiles = false);
            var cache = new MetadataCacheManager(_db.Options);
            // report.pdf is cached five minutes newer than the local file. same.pdf has the same
            // time, which must not count as a conflict.
            await cache.AddOrUpdateEntryAsync(withConflicts.Id, "/docs/report.pdf", "report.pdf", 10, false, local.AddMinutes(5));
            await cache.AddOrUpdateEntryAsync(withConflicts.Id, "/docs/same.pdf", "same.pdf", 10, false, local);
            await cache.AddOrUpdateEntryAsync(withoutConflicts.Id, "/docs/report.pdf", "report.pdf", 10, false, local.AddMinutes(5));

            // The conflict name puts " (Konflikt von " plus the given machine name and ")" before
            // the extension, so /docs/report.pdf becomes /docs/report (Konflikt von WS01).pdf.
            Assert.Equal("/docs/report (Konflikt von WS01).pdf", await _queue.ResolveUploadConflictPathAsync(withConflicts.Id, "/docs/report.pdf", local, "WS01"));
            Assert.Equal("/docs/same.pdf", await _queue.ResolveUploadConflictPathAsync(withConflicts.Id, "/docs/same.pdf", local, "WS01"));
            // With CreateConflictFiles off, the path comes back unchanged even though the remote
            // copy is newer.
            Assert.Equal("/docs/report.pdf", await _queue.ResolveUploadConflictPathAsync(withoutConflicts.Id, "/docs/report.pdf", local, "WS01"));
        }

        [Fact]
        public async Task ThrottleFollowsLatencyOnlyWithAutoBandwidth()
        {
            var auto = AddProfile(p => { p.AutoBandwidth = true; p.BandwidthLimitKbps = 64; });
            var fixedLimit = AddProfile(p => p.BandwidthLimitKbps = 300);

            // With AutoBandwidth on, the stored limit of 64 is not used. A latency of 200 gives
            // 128, 150 gives 512, and 75 gives 2000.
            Assert.Equal(128, await _queue.CalculateThrottledUploadSpeedAsync(auto.Id, 200));
            Assert.Equal(512, await _queue.CalculateThrottledUploadSpeedAsync(auto.Id, 150));
            Assert.Equal(2000, await _queue.CalculateThrottledUploadSpeedAsync(auto.Id, 75));
            // Without AutoBandwidth the stored 300 is returned whatever the latency, and an
            // unknown profile id gives 0.
            Assert.Equal(300, await _queue.CalculateThrottledUploadSpeedAsync(fixedLimit.Id, 200));
            Assert.Equal(0, await _queue.CalculateThrottledUploadSpeedAsync(Guid.NewGuid(), 200));
        }
    }
}
