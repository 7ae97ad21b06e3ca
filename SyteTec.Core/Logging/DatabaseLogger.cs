using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SyteTec.Core.Database;
using SyteTec.Core.Models;

namespace SyteTec.Core.Logging
{
    /// <summary>
    /// Schreibt jede Logmeldung als LogEntry in die Datenbank.
    /// </summary>
    public class DatabaseLogger : ILogger
    {
        private readonly string _module;
        private readonly DbContextOptions<BOSUtilDbContext>? _dbOptions;

        public DatabaseLogger(string module, DbContextOptions<BOSUtilDbContext>? dbOptions = null)
        {
            _module = module;
            _dbOptions = dbOptions;
        }

        private BOSUtilDbContext CreateContext() => _dbOptions != null ? new BOSUtilDbContext(_dbOptions) : new BOSUtilDbContext();

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        /// <summary>
        /// Each call saves one entry in its own context, so a failed check still leaves every step
        /// before the failure.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            using var db = CreateContext();
            db.LogEntries.Add(new LogEntry
            {
                LogLevel = logLevel.ToString(),
                Module = _module,
                Message = formatter(state, exception),
                Exception = exception?.ToString()
            });
            db.SaveChanges();
        }
    }
}
