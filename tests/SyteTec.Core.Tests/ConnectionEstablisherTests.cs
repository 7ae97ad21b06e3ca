/*
 * Runs ConnectionEstablisher.EstablishConnectionAsync against local endpoints: an HttpListener for
 * an HTTP-style profile, a bare TcpListener for SFTP, and a port with nothing listening. Each test
 * class instance gets its own SQLite file through TestDatabase. A DatabaseLogger writes to that
 * file, so the tests can assert on the log rows the check leaves behind, including module name and
 * level.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using SyteTec.Core.Logging;
using SyteTec.Core.Models;
using SyteTec.Core.Network;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class ConnectionEstablisherTests : IDisposable
    {
        private readonly TestDatabase _db = new TestDatabase();
        private readonly DatabaseLogger _logger;

        public ConnectionEstablisherTests()
        {
            // Every log row is later expected to carry the module name "App" given here.
            _logger = new DatabaseLogger("App", _db.Options);
        }

        public void Dispose() => _db.Dispose();

        [Fact]
        public async Task HttpProfileConnectsAndLogsItsSteps()
        {
            using var server = new LocalHttpServer();
            var profile = new Profile { Name = "Team", Url = server.Url, Protocol = "WebDAV", Username = "anonymous" };

            Assert.True(await ConnectionEstablisher.EstablishConnectionAsync(profile, _logger));

            using var db = _db.Open();
            var logs = db.LogEntries.ToList();
            Assert.All(logs, l => Assert.Equal("App", l.Module));
            // Levels are stored as LogLevel.ToString(), so the test compares against "Information"
            // and "Error".
            Assert.Contains(logs, l => l.LogLevel == "Information" && l.Message.Contains("TCP-Verbindung erfolgreich"));
            Assert.Contains(logs, l => l.Message.Contains("Status: OK (200)"));
        }

        [Fact]
        public async Task SftpProfileConnectsOverTcp()
        {
            // Port 0 lets the system pick a free port. The listener only accepts TCP connections
            // and never speaks SSH, yet the SFTP check is expected to succeed.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                foreach (var url in new[] { $"sftp://127.0.0.1:{port}", $"127.0.0.1:{port}", $"localhost:{port}" })
                {
                    var profile = new Profile { Name = "Sftp", Url = url, Protocol = "SFTP" };
                    Assert.True(await ConnectionEstablisher.EstablishConnectionAsync(profile, _logger), url);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task ClosedPortOrMissingHostFails()
        {
            // FreePort releases the port it found, so nothing is listening there when the
            // connection is tried.
            var closed = new Profile { Name = "Closed", Url = $"http://127.0.0.1:{LocalHttpServer.FreePort()}/" };
            Assert.False(await ConnectionEstablisher.EstablishConnectionAsync(closed, _logger));
            using (var db = _db.Open())
            {
                Assert.Contains(db.LogEntries, l => l.LogLevel == "Error" && l.Message.Contains("TCP-Verbindungsaufbau"));
            }

            // A profile with no URL at all must give false rather than throw.
            Assert.False(await ConnectionEstablisher.EstablishConnectionAsync(new Profile { Name = "Empty" }, _logger));
        }
    }
}
