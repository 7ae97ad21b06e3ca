/*
 * Shared fixtures for the tests. TestDatabase gives each user its own temporary SQLite file with
 * the schema already created. LocalHttpServer gives a loopback HTTP endpoint whose status code
 * depends on the request path. FreePort finds an unused loopback port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using SyteTec.Core.Database;

namespace SyteTec.Core.Tests
{
    /// <summary>
    /// A SQLite file of the test's own, created through MigrateSchema.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// A new Guid in the file name keeps separate test instances from sharing one database
        /// file.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), $"bosutil-test-{Guid.NewGuid():N}.db");

        public DbContextOptions<BOSUtilDbContext> Options { get; }

        public TestDatabase()
        {
            // Pooling=False stops a disposed context from leaving a pooled connection open on the
            // file that Dispose later deletes.
            Options = new DbContextOptionsBuilder<BOSUtilDbContext>().UseSqlite($"Data Source={_path};Pooling=False").Options;
            using var db = Open();
            db.MigrateSchema();
        }

        public BOSUtilDbContext Open() => new BOSUtilDbContext(Options);

        public void Dispose() => File.Delete(_path);
    }

    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers 404 for /missing and 200 for anything else.
    /// </summary>
    public sealed class LocalHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

        public LocalHttpServer()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs in the background. Closing the listener in Dispose makes
            // GetContextAsync throw, and the catch then ends the loop.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/missing" ? 404 : 200;
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a port. The listener is stopped at once, so the
        /// caller can bind that port itself.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();
    }
}
