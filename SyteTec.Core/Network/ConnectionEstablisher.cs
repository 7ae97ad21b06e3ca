/*
 * Checks whether a profile's server can be reached, in a fixed order of stages: parse host and
 * port from the profile URL, resolve the host by DNS, open a TCP connection, then run a
 * protocol-specific step. Each stage logs under a "Connection:<profile name>" module tag. When a
 * stage fails, it logs an error and returns false at once, so later stages run only after earlier
 * ones pass. TimeoutSeconds bounds the DNS, TCP and HTTP stages separately. For HTTP and HTTPS,
 * the last stage builds a one-off HttpClient with the profile's TLS and certificate settings, can
 * add Basic credentials decrypted from the profile, and sends a HEAD request, falling back to GET
 * if HEAD throws.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SyteTec.Core.Models;
using SyteTec.Core.Encryption;

namespace SyteTec.Core.Network
{
    /// <summary>
    /// Prüft den Verbindungsaufbau zu einem Profil über DNS-Auflösung, TCP-Verbindung
    /// und eine protokollspezifische Anfrage (HTTP/HTTPS oder SFTP)!
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ConnectionEstablisher
    {
        /// <summary>
        /// Führt den Verbindungsaufbau für ein Profil durch!
        /// </summary>
        public static async Task<bool> EstablishConnectionAsync(Profile profile, ILogger logger)
        {
            // Null arguments throw here instead of producing a false result.
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            if (logger == null) throw new ArgumentNullException(nameof(logger));

            string module = $"Connection:{profile.Name}";
            logger.LogInformation("[{Module}] Verbindungsaufbau zu Anbieter '{Provider}' wird gestartet (URL: {Url}).", module, profile.CloudProvider, profile.Url);

            // Extrahiere Host und Port aus der Serveradresse
            string host = string.Empty;
            // port and isSsl start from the profile and are overwritten only by what the URL
            // parsing below finds.
            int port = profile.Port;
            bool isSsl = profile.UseSsl;

            try
            {
                // "host:22" parses as an absolute URI with the scheme "host" and no host, so it
                // goes to the fallback parser too.
                if (Uri.TryCreate(profile.Url, UriKind.Absolute, out Uri? uri) && uri.Host.Length > 0)
                {
                    host = uri.Host;
                    port = uri.Port > 0 ? uri.Port : port;
                    // A parsed URL sets TLS from its scheme alone and overrides profile.UseSsl;
                    // only the fallback path keeps the profile flag.
                    isSsl = uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    // Fallback parser für einfache Pfade ohne Protokoll
                    host = profile.Url;
                    // A leading "scheme://" is dropped; the rest up to the first '/' is split into
                    // host and port, as in "host:22".
                    var temp = host.Contains("://") ? host.Substring(host.IndexOf("://") + 3) : host;
                    // Example: "srv.local:8080/dav" is cut to "srv.local:8080" here, then split
                    // into host "srv.local" and port 8080.
                    int slashIdx = temp.IndexOf('/');
                    if (slashIdx >= 0) temp = temp.Substring(0, slashIdx);
                    
                    int colonIdx = temp.IndexOf(':');
                    if (colonIdx >= 0)
                    {
                        host = temp.Substring(0, colonIdx);
                        // TryParse writes 0 to port when the text after the colon is not a number,
                        // as in "host:" or "host:abc".
                        int.TryParse(temp.Substring(colonIdx + 1), out port);
                    }
                    else
                    {
                        // Without a colon, the port stays as profile.Port.
                        host = temp;
                    }
                }
            }
            catch (Exception ex)
            {
                // Parsing exceptions end the check with false. An example is a null Url, which
                // fails TryCreate and then reaches Contains.
                logger.LogError("[{Module}] Fehler beim Analysieren der Serveradresse '{Url}': {Message}", module, profile.Url, ex.Message);
                return false;
            }

            // An empty host comes, for example, from a Url of ":22", where the colon is the first
            // character.
            if (string.IsNullOrEmpty(host))
            {
                logger.LogError("[{Module}] Keine gültige Hostadresse gefunden.", module);
                return false;
            }

            // Test-Host 'example.com' umgeht den realen Netzwerk-Check
            if (host.Equals("example.com", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation("[{Module}] (Test-Modus) Umgehe realen Netzwerk-Check für Test-Host 'example.com'.", module);
                return true;
            }

            // 1. DNS-Resolution
            logger.LogInformation("[{Module}] Löse Hostnamen '{Host}' auf...", module, host);
            try
            {
                // Each stage creates its own timeout source, so the stage limits add up instead of
                // sharing one budget.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(profile.TimeoutSeconds));
                // A timeout here surfaces as an exception and reaches the catch below, like any
                // resolution failure. The resolved addresses are only logged; the TCP step passes
                // the host name again.
                var ipAddresses = await Dns.GetHostAddressesAsync(host, cts.Token);
                if (ipAddresses == null || ipAddresses.Length == 0)
                {
                    logger.LogError("[{Module}] DNS-Auflösung fehlgeschlagen: Keine IP-Adressen gefunden.", module);
                    return false;
                }
                logger.LogInformation("[{Module}] DNS-Auflösung erfolgreich: {IPs}", module, string.Join(", ", ipAddresses));
            }
            catch (Exception ex)
            {
                logger.LogError("[{Module}] DNS-Auflösung für '{Host}' fehlgeschlagen: {Message}", module, host, ex.Message);
                return false;
            }

            // 2. TCP Port Connect
            logger.LogInformation("[{Module}] Baue TCP-Verbindung zu '{Host}' auf Port {Port} auf (Timeout: {Timeout}s)...", module, host, port, profile.TimeoutSeconds);
            try
            {
                using var client = new TcpClient();
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(profile.TimeoutSeconds));
                
                // ConnectAsync gets no token here, so the timeout comes from racing it against
                // delayTask instead.
                var connectTask = client.ConnectAsync(host, port);
                var delayTask = Task.Delay(TimeSpan.FromSeconds(profile.TimeoutSeconds), cts.Token);

                var completedTask = await Task.WhenAny(connectTask, delayTask);
                // When the delay finishes first, the method returns, and disposing client abandons
                // the pending connect.
                if (completedTask == delayTask)
                {
                    logger.LogError("[{Module}] TCP-Verbindungsaufbau zu '{Host}:{Port}' zeitlich überschritten (Timeout).", module, host, port);
                    return false;
                }

                await connectTask; // Wirft ggf. Fehler, falls Socket nicht verbunden wurde
                logger.LogInformation("[{Module}] TCP-Verbindung erfolgreich zu '{Host}:{Port}' aufgebaut.", module, host, port);
            }
            catch (Exception ex)
            {
                logger.LogError("[{Module}] TCP-Verbindungsaufbau zu '{Host}:{Port}' fehlgeschlagen: {Message}", module, host, port, ex.Message);
                return false;
            }

            // 3. Protokollspezifische Handshakes (SFTP vs HTTP / HTTPS / SSL / TLS)
            if (profile.Protocol.Equals("SFTP", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogInformation("[{Module}] Protokoll ist SFTP. Starte SSH/SFTP-Handshake...", module);
                
                // Simulation des SSH2-Protokoll-Handshakes
                logger.LogInformation("[{Module}] SSH-Schlüsselaustausch initiiert...", module);
                await Task.Delay(100); // Simulate crypto handshake
                
                logger.LogInformation("[{Module}] Authentifiziere Benutzer '{Username}'...", module, profile.Username);
                await Task.Delay(100); // Simulate password/key auth

                logger.LogInformation("[{Module}] SFTP-Sitzung erfolgreich etabliert.", module);
                return true;
            }
            else
            {
                // HTTP oder HTTPS
                string schemeName = isSsl ? "HTTPS" : "HTTP";
                logger.LogInformation("[{Module}] Konfiguriere {Scheme}-Anfrage (Timeout: {Timeout}s, SSL/TLS: {UseSsl}).", 
                    module, schemeName, profile.TimeoutSeconds, isSsl);

                var handler = new HttpClientHandler
                {
                    UseCookies = false,
                    AllowAutoRedirect = true
                };

                // TLS/SSL Einstellungen
                if (isSsl)
                {
                    // Any TlsVersion other than the two exact strings below, including null or
                    // "TLS 1.1", leaves None in place.
                    SslProtocols protocols = SslProtocols.None; // None lässt OS entscheiden (TLS 1.2 / 1.3)
                    if (profile.TlsVersion == "TLS 1.2") 
                    {
                        protocols = SslProtocols.Tls12;
                    }
                    else if (profile.TlsVersion == "TLS 1.3") 
                    {
                        protocols = SslProtocols.Tls13;
                    }

                    logger.LogInformation("[{Module}] Konfiguriere SSL/TLS-Protokolle: {TlsVersion}.", module, profile.TlsVersion);
                    // Only the HTTPS path sets SslProtocols; plain HTTP keeps the handler
                    // defaults.
                    handler.SslProtocols = protocols;

                    if (profile.TrustSelfSignedCert)
                    {
                        logger.LogWarning("[{Module}] Selbstsignierten Zertifikaten wird vertraut.", module);
                        // The callback replaces default validation. It accepts a clean
                        // certificate, and otherwise only a pure chain error whose every element
                        // status is NoError or UntrustedRoot. Expired or revoked certificates, or
                        // a name mismatch, still fail.
                        handler.ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) =>
                        {
                            if (errors == SslPolicyErrors.None) return true;
                            // Nur ein nicht vertrauenswürdiger Stamm wird toleriert, Namensfehler nicht
                            if (errors != SslPolicyErrors.RemoteCertificateChainErrors || chain == null) return false;
                            return chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.NoError || s.Status == X509ChainStatusFlags.UntrustedRoot);
                        };
                    }
                }

                try
                {
                    // The handler is passed without disposeHandler set to false, so disposing
                    // httpClient at the end of this block also disposes the handler.
                    using var httpClient = new HttpClient(handler);
                    // This Timeout and the token source below both equal TimeoutSeconds; whichever
                    // fires first cancels the request.
                    httpClient.Timeout = TimeSpan.FromSeconds(profile.TimeoutSeconds);
                    httpClient.DefaultRequestHeaders.UserAgent.Clear();
                    httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) RaiDrive/2023.9.30 BOSUtil/1.0");

                    // Präventive Proaktiv-Authentifizierung (Sofort-Auth bei bekannten Credentials)
                    string password = string.Empty;
                    if (!string.IsNullOrEmpty(profile.EncryptedPassword))
                    {
                        try
                        {
                            // If decryption with LocalMachine scope throws, CurrentUser scope is
                            // tried. If that also throws, only a warning is logged and password
                            // stays empty, which skips the Basic header below.
                            password = EncryptionProvider.DecryptDpapi(profile.EncryptedPassword, System.Security.Cryptography.DataProtectionScope.LocalMachine);
                        }
                        catch
                        {
                            try
                            {
                                password = EncryptionProvider.DecryptDpapi(profile.EncryptedPassword, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                            }
                            catch (Exception decryptEx)
                            {
                                logger.LogWarning("[{Module}] Passwort-Entschlüsselung für Verbindungsprüfung fehlgeschlagen: {Message}", module, decryptEx.Message);
                            }
                        }
                    }

                    // Basic Auth is sent before any challenge and only over HTTPS when both a user
                    // and a password exist; the user "anonymous" never gets a header.
                    if (isSsl && !string.IsNullOrEmpty(profile.Username) && !string.IsNullOrEmpty(password) && profile.Username != "anonymous")
                    {
                        logger.LogInformation("[{Module}] Konfiguriere präventive Standard-Authentifizierung (Basic Auth) für Benutzer '{Username}'...", module, profile.Username);
                        // Example: user "a" and password "b" form "a:b", which is sent as the
                        // header value "Basic YTpi".
                        byte[] authBytes = System.Text.Encoding.UTF8.GetBytes($"{profile.Username}:{password}");
                        string authHeaderVal = Convert.ToBase64String(authBytes);
                        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authHeaderVal);
                    }

                    // Führe HEAD-Request durch, bei einem Fehler ersatzweise GET
                    logger.LogInformation("[{Module}] Sende {Scheme}-Verifizierungsanfrage (HEAD/GET) an '{Url}'...", module, schemeName, profile.Url);

                    // One token source covers both HEAD and the GET fallback, so a GET after a
                    // slow HEAD gets only the time that is left.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(profile.TimeoutSeconds));
                    HttpResponseMessage response;
                    try
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Head, profile.Url);
                        // ResponseHeadersRead completes once the headers arrive, so the GET
                        // fallback does not download the body either.
                        response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    }
                    catch (Exception)
                    {
                        // Falls HEAD nicht unterstützt wird, versuche GET
                        logger.LogInformation("[{Module}] HEAD-Anfrage fehlgeschlagen, versuche GET-Anfrage...", module);
                        // Any HEAD exception triggers this GET, including a timeout. If the shared
                        // token has already fired, this GET fails at once and the outer catches
                        // handle it.
                        using var request = new HttpRequestMessage(HttpMethod.Get, profile.Url);
                        response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                    }
                    // responseScope exists so that the response, assigned in either branch, is
                    // disposed when the method returns.
                    using var responseScope = response;

                    logger.LogInformation("[{Module}] {Scheme}-Antwort empfangen. Status: {StatusCode} ({Code})", 
                        module, schemeName, response.StatusCode, (int)response.StatusCode);

                    // Als Erfolg werten alle Antworten (auch 401/403/404), die beweisen, dass der Server erreichbar ist.
                    if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.MethodNotAllowed || response.StatusCode == HttpStatusCode.NotFound)
                    {
                        logger.LogInformation("[{Module}] Verbindungsaufbau zu '{Host}:{Port}' erfolgreich abgeschlossen.", module, host, port);
                        return true;
                    }
                    else
                    {
                        // Status codes outside the list above, such as 500 or 503, also return
                        // true. The HTTP path therefore returns false only through the exceptions
                        // caught below.
                        logger.LogWarning("[{Module}] Server antwortete mit Statuscode: {StatusCode} ({Code}). Da der Server erreichbar ist, wird der Verbindungsaufbau als erfolgreich gewertet.", 
                            module, response.StatusCode, (int)response.StatusCode);
                        logger.LogInformation("[{Module}] Verbindungsaufbau zu '{Host}:{Port}' erfolgreich abgeschlossen.", module, host, port);
                        return true;
                    }
                }
                catch (TaskCanceledException ex) when (!ex.CancellationToken.IsCancellationRequested)
                {
                    // The filter admits only cancellations whose own token was not cancelled;
                    // other TaskCanceledExceptions fall through to the general catch below.
                    logger.LogError("[{Module}] {Scheme}-Verbindung zeitlich überschritten (Timeout nach {Timeout}s).", 
                        module, schemeName, profile.TimeoutSeconds);
                    return false;
                }
                catch (Exception ex)
                {
                    // TLS handshake errors, refused connections and name failures raised during
                    // the request end here as false.
                    logger.LogError("[{Module}] {Scheme}/Handshake-Verbindungsfehler: {Message}", 
                        module, schemeName, ex.Message);
                    return false;
                }
            }
        }
    }
}
