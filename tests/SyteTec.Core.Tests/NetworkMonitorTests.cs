/*
 * Drives NetworkMonitor with a fake whose ping and HTTP answers come from settable flags. It
 * checks that a state change needs several checks in a row and that StatusChanged fires only on a
 * real change. A second test points DefaultHttpProvider at the local HTTP server to show that a
 * 404 counts as no answer.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SyteTec.Core.Network;
using Xunit;

namespace SyteTec.Core.Tests
{
    public class NetworkMonitorTests
    {
        /// <summary>
        /// One object serves as both providers, so a test can flip either answer between checks.
        /// </summary>
        private sealed class FakeProviders : IPingProvider, IHttpProvider
        {
            public bool PingAnswers { get; set; }
            public bool HttpAnswers { get; set; }
            public Task<bool> SendPingAsync(string address, int timeoutMs) => Task.FromResult(PingAnswers);
            public Task<bool> SendHeadRequestAsync(string url, int timeoutMs) => Task.FromResult(HttpAnswers);
        }

        [Fact]
        public async Task StateChangesOnTheThirdFailureAndTheSecondSuccess()
        {
            var fake = new FakeProviders { PingAnswers = true, HttpAnswers = false };
            var monitor = new NetworkMonitor(fake, fake);
            var changes = new List<NetworkState>();
            monitor.StatusChanged += (sender, state) => changes.Add(state);

            // HTTP already fails, but the state starts as Online and only moves on the third
            // failed check in a row. It moves to NoInternet because the ping still answers.
            Assert.Equal(NetworkState.Online, await monitor.CheckConnectivityAsync());
            Assert.Equal(NetworkState.Online, await monitor.CheckConnectivityAsync());
            Assert.Equal(NetworkState.NoInternet, await monitor.CheckConnectivityAsync());

            fake.PingAnswers = false;
            Assert.Equal(NetworkState.NoInternet, await monitor.CheckConnectivityAsync());
            Assert.Equal(NetworkState.NoInternet, await monitor.CheckConnectivityAsync());
            // Once the ping fails as well, the third check with neither answering gives Offline.
            Assert.Equal(NetworkState.Offline, await monitor.CheckConnectivityAsync());

            fake.HttpAnswers = true;
            Assert.Equal(NetworkState.Offline, await monitor.CheckConnectivityAsync());
            // Two successful checks in a row are enough to return to Online.
            Assert.Equal(NetworkState.Online, await monitor.CheckConnectivityAsync());

            // Only the three real transitions raise the event, not the checks that repeat the
            // current state.
            Assert.Equal(new[] { NetworkState.NoInternet, NetworkState.Offline, NetworkState.Online }, changes);
        }

        [Fact]
        public async Task DefaultHttpProviderCountsOnlySuccessStatus()
        {
            using var server = new LocalHttpServer();
            var provider = new DefaultHttpProvider();

            Assert.True(await provider.SendHeadRequestAsync(server.Url, 5000));
            Assert.False(await provider.SendHeadRequestAsync(server.Url + "missing", 5000));
        }
    }
}
