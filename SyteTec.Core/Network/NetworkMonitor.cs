/*
 * Tracks whether the machine is online by combining a ping to the local gateway with an HTTP HEAD
 * request to a verification URL. Both checks sit behind IPingProvider and IHttpProvider. Their
 * default implementations turn every failure into false, so the monitor can also run against
 * substitutes. Each CheckConnectivityAsync call counts consecutive good or bad results and changes
 * CurrentState only once a streak is long enough, raising StatusChanged on a change. The counters
 * are plain fields with no locking.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace SyteTec.Core.Network
{
    /// <summary>
    /// Definiert ICMP Ping-Abhängigkeiten.
    /// </summary>
    public interface IPingProvider
    {
        /// <summary>
        /// Implementations are expected to return false instead of throwing, as the default ones
        /// do. The monitor does not catch exceptions from them.
        /// </summary>
        Task<bool> SendPingAsync(string address, int timeoutMs);
    }

    /// <summary>
    /// Definiert HTTP HEAD Request-Abhängigkeiten.
    /// </summary>
    public interface IHttpProvider
    {
        Task<bool> SendHeadRequestAsync(string url, int timeoutMs);
    }

    /// <summary>
    /// Standard-Implementierung für ICMP-Pings (.NET).
    /// </summary>
    public class DefaultPingProvider : IPingProvider
    {
        public async Task<bool> SendPingAsync(string address, int timeoutMs)
        {
            // An empty address and any exception, such as an unresolvable name, both count as an
            // unreachable host.
            if (string.IsNullOrEmpty(address)) return false;
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(address, timeoutMs);
                // Timeouts and every other status apart from Success also give false.
                return reply.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Standard-Implementierung für HTTP HEAD Requests (.NET).
    /// </summary>
    public class DefaultHttpProvider : IHttpProvider
    {
        /// <summary>
        /// One static client is shared by all instances. Its Timeout stays at the HttpClient
        /// default, so the per-request token below is what bounds each call.
        /// </summary>
        private static readonly HttpClient _client;

        static DefaultHttpProvider()
        {
            var handler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true
            };

            _client = new HttpClient(handler);
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("BOSUtil/1.0 (Windows; Anonymous)");
        }

        public async Task<bool> SendHeadRequestAsync(string url, int timeoutMs)
        {
            if (string.IsNullOrEmpty(url)) return false;
            try
            {
                using var cts = new CancellationTokenSource(timeoutMs);
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                
                // Cache-Control verhindern, um echte Live-Verbindung zu erzwingen
                request.Headers.Add("Cache-Control", "no-cache");

                using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                // Redirects are followed first, so only a final 2xx status counts. 4xx and 5xx
                // give false, unlike the reachability rule in ConnectionEstablisher.
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Überwacht den Netzwerkstatus der Anwendung.
    /// Führt Konnektivitätschecks (ICMP-Ping + HTTP HEAD) durch,
    /// verwaltet Zustandsübergänge mit Hysterese-Debounce
    /// und benachrichtigt abonnierte Komponenten bei Statusänderungen.
    /// </summary>
    public class NetworkMonitor
    {
        private readonly IPingProvider _pingProvider;
        private readonly IHttpProvider _httpProvider;

        /// <summary>
        /// Raised synchronously from TransitionTo, on the thread that ran the check; ResetState
        /// never raises it.
        /// </summary>
        public event EventHandler<NetworkState>? StatusChanged;

        /// <summary>
        /// The monitor starts Online, so a fresh instance needs three failing checks before it
        /// reports a problem.
        /// </summary>
        public NetworkState CurrentState { get; private set; } = NetworkState.Online;

        // Konfiguration der Standard-Endpunkte
        public string GatewayAddress { get; set; } = "192.168.1.1";
        public string VerificationUrl { get; set; } = "https://www.google.com";
        public int PingTimeoutMs { get; set; } = 1000;
        public int HttpTimeoutMs { get; set; } = 2000;

        // Hysterese / Debounce Zähler
        private int _consecutiveFailures = 0;
        /// <summary>
        /// Each result resets the opposite counter, and the two failure branches share
        /// _consecutiveFailures. Example from Online: ping-only, ping-only, then a total outage
        /// reaches 3 failures and goes straight to Offline.
        /// </summary>
        private int _consecutiveSuccesses = 0;

        public NetworkMonitor(IPingProvider pingProvider, IHttpProvider httpProvider)
        {
            _pingProvider = pingProvider ?? throw new ArgumentNullException(nameof(pingProvider));
            _httpProvider = httpProvider ?? throw new ArgumentNullException(nameof(httpProvider));
        }

        /// <summary>
        /// Führt einen Konnektivitätscheck durch und aktualisiert den Zustand unter Berücksichtigung der Hysterese.
        /// </summary>
        public async Task<NetworkState> CheckConnectivityAsync()
        {
            // Bestimme Gateway dynamisch
            string? activeGateway = GetDefaultGateway() ?? GatewayAddress;

            // Führe Ping- und HTTP-Checks aus
            bool localOk = await _pingProvider.SendPingAsync(activeGateway, PingTimeoutMs);
            // The ping above targets the first gateway found on the machine, and uses
            // GatewayAddress only when none is found. This HTTP check runs after the ping, not in
            // parallel.
            bool wanOk = await _httpProvider.SendHeadRequestAsync(VerificationUrl, HttpTimeoutMs);

            // A WAN success decides the cycle whatever the ping result. While already Online,
            // successes keep counting with no effect; from NoInternet or Offline, two in a row
            // switch back.
            if (wanOk)
            {
                _consecutiveFailures = 0;
                _consecutiveSuccesses++;
                
                // Bei Erfolg: Übergang zu Online ist schnell (nach 2 Zyklen)
                if (CurrentState != NetworkState.Online && _consecutiveSuccesses >= 2)
                {
                    TransitionTo(NetworkState.Online);
                }
            }
            else if (localOk)
            {
                _consecutiveSuccesses = 0;
                _consecutiveFailures++;
                
                // Nur Ping + kein WAN -> NoInternet (nach 3 Zyklen)
                if (_consecutiveFailures >= 3)
                {
                    // Failures keep accumulating while already NoInternet, and this state check
                    // prevents repeated events. From Offline, three ping-only failures in a row
                    // move the state to NoInternet.
                    if (CurrentState != NetworkState.NoInternet)
                    {
                        TransitionTo(NetworkState.NoInternet);
                    }
                }
            }
            else
            {
                _consecutiveSuccesses = 0;
                _consecutiveFailures++;
                
                // Weder WAN noch Ping -> Offline (nach 3 Zyklen)
                if (_consecutiveFailures >= 3)
                {
                    if (CurrentState != NetworkState.Offline)
                    {
                        TransitionTo(NetworkState.Offline);
                    }
                }
            }

            return CurrentState;
        }

        private string? GetDefaultGateway()
        {
            try
            {
                // Takes the first non-empty gateway of any up, non-loopback interface, in
                // enumeration order. Any exception while querying the interfaces yields null.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                    .Select(g => g.Address.ToString())
                    .FirstOrDefault(ip => !string.IsNullOrEmpty(ip));
            }
            catch
            {
                return null;
            }
        }

        private void TransitionTo(NetworkState newState)
        {
            // Counters are cleared on every transition, so the next change needs a whole new
            // streak.
            CurrentState = newState;
            _consecutiveFailures = 0;
            _consecutiveSuccesses = 0;
            StatusChanged?.Invoke(this, newState);
        }

        /// <summary>
        /// Erzwingt einen spezifischen Zustand (z. B. für Testsimulationen oder Initialisierung).
        /// </summary>
        public void ResetState(NetworkState initialState = NetworkState.Online)
        {
            // Does not raise StatusChanged, so subscribers are not told about the forced state.
            CurrentState = initialState;
            _consecutiveFailures = 0;
            _consecutiveSuccesses = 0;
        }
    }
}
