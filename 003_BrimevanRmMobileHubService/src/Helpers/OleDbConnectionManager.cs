using System.Collections.Concurrent;
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Hands out open connections to the shopfront databases, one at a time per database file. A
/// request that cannot have the database within BusyTimeout, or finds the file locked, gets a
/// DatabaseBusyException, which the endpoints answer with 503.
/// </summary>
public static class OleDbConnectionManager
{
    private static readonly TimeSpan BusyTimeout = TimeSpan.FromSeconds(30);

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _databaseLocks = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<ManagedConnection, byte> _openConnections = new();

    /// <summary>
    /// An open connection; disposing it closes the connection and frees the database for the next
    /// request.
    /// </summary>
    public sealed class ManagedConnection : IDisposable
    {
        private readonly SemaphoreSlim _databaseLock;
        private int _disposed;

        internal ManagedConnection(string dbPath, OleDbConnection connection, SemaphoreSlim databaseLock)
        {
            DbPath = dbPath;
            Connection = connection;
            _databaseLock = databaseLock;
        }

        public string DbPath { get; }
        public OleDbConnection Connection { get; }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
            _openConnections.TryRemove(this, out _);
            try { Connection.Dispose(); }
            finally { _databaseLock.Release(); }
        }
    }

    public static string GetConnectionString(string mdbPath, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(mdbPath))
        {
            throw new ArgumentException("Database path cannot be empty", nameof(mdbPath));
        }

        var builder = new OleDbConnectionStringBuilder
        {
            Provider = "Microsoft.Jet.OLEDB.4.0",
            DataSource = mdbPath
        };

        // Same settings as the private copies in WriteTransactionDbHelper and SecurityDbHelper.
        builder["Jet OLEDB:Engine Type"] = 4;
        builder["Mode"] = "Share Deny None";

        if (!string.IsNullOrEmpty(password))
        {
            builder["Jet OLEDB:Database Password"] = password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Waits up to BusyTimeout for the database, then opens it. Throws DatabaseBusyException when
    /// the wait runs out or the file is locked, and OperationCanceledException when the token is
    /// cancelled while waiting.
    /// </summary>
    public static ManagedConnection OpenConnection(string dbPath, string? password, CancellationToken cancellationToken)
    {
        var connectionString = GetConnectionString(dbPath, password);
        var databaseLock = _databaseLocks.GetOrAdd(dbPath, _ => new SemaphoreSlim(1, 1));

        if (!databaseLock.Wait(BusyTimeout, cancellationToken))
        {
            throw new DatabaseBusyException($"Database {Path.GetFileName(dbPath)} is in use by another request");
        }

        var connection = new OleDbConnection(connectionString);
        try
        {
            connection.Open();
        }
        catch (Exception ex)
        {
            connection.Dispose();
            databaseLock.Release();
            if (ex is OleDbException && (ex.Message.IndexOf("lock", StringComparison.OrdinalIgnoreCase) >= 0
                                         || ex.Message.IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                throw new DatabaseBusyException($"Database {Path.GetFileName(dbPath)} is locked: {ex.Message}");
            }
            throw;
        }

        var managed = new ManagedConnection(dbPath, connection, databaseLock);
        _openConnections[managed] = 0;
        return managed;
    }

    public static int GetTotalActiveConnectionCount() => _openConnections.Count;

    /// <summary>
    /// Every database opened so far with its count of open connections; a database in use now
    /// is keyed "path|active".
    /// </summary>
    public static IEnumerable<KeyValuePair<string, int>> GetConnectionStatus()
    {
        var open = _openConnections.Keys.ToList();
        return _databaseLocks.Keys
            .Select(path => (path, count: open.Count(c => string.Equals(c.DbPath, path, StringComparison.OrdinalIgnoreCase))))
            .Select(s => new KeyValuePair<string, int>(s.count > 0 ? s.path + "|active" : s.path, s.count))
            .ToList();
    }

    /// <summary>
    /// Closes every open connection, interrupting running queries and releasing the file locks;
    /// each holder still frees its database when it disposes.
    /// </summary>
    public static void ClearAllPools()
    {
        foreach (var managed in _openConnections.Keys.ToList())
        {
            try { managed.Connection.Close(); }
            catch (Exception ex) { Logger.LogWarning($"Failed to close connection to {Path.GetFileName(managed.DbPath)}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Closes every connection and forgets all databases, so a holder that never returns cannot
    /// keep its database busy.
    /// </summary>
    public static void Reset()
    {
        ClearAllPools();
        _openConnections.Clear();
        _databaseLocks.Clear();
    }
}
