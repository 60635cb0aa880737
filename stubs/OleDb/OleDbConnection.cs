// Stand-in for the Windows-only Jet OLE DB provider (System.Data.OleDb), compiled into the hub off
// Windows. It opens the SQLite file named by "Data Source" (a recent.mdb made from stubs/rm/schema.sql)
// through Microsoft.Data.Sqlite. Only the members the hub calls are here.
// Database password: a database with a one-row table DatabasePassword(password) holding a non-empty
// value opens only when "Jet OLEDB:Database Password" matches it (case-sensitive, as Jet); otherwise
// Open throws OleDbException "Not a valid password." A database without that table opens with any password.
using System.Data;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

/// <summary>
/// Holds a SqliteConnection as Inner from a successful Open until Close or Dispose, and State and
/// transactions work through it. SQLite errors from Open, BeginTransaction and Commit are rewritten
/// into Jet's wording by OleDbException.From.
/// </summary>
public sealed class OleDbConnection : DbConnection
{
    private string _connectionString;

    public OleDbConnection(string connectionString) => _connectionString = connectionString;

    internal SqliteConnection? Inner { get; private set; }

    public override string ConnectionString
    {
        get => _connectionString;
        set => _connectionString = Inner == null ? value ?? "" : throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
    }

    public override string Database => "";
    public override string DataSource => Setting("Data Source") ?? "";
    public override string ServerVersion => "04.00.0000";
    public override ConnectionState State => Inner?.State == ConnectionState.Open ? ConnectionState.Open : ConnectionState.Closed;

    private string? Setting(string key) =>
        new DbConnectionStringBuilder { ConnectionString = _connectionString }.TryGetValue(key, out var v) ? v?.ToString() : null;

    public override void Open()
    {
        if (Inner != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
        var path = DataSource;
        if (!File.Exists(path)) throw new OleDbException($"Could not find file '{path}'.");
        var inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite }.ToString());
        try
        {
            inner.Open();
            using var cmd = inner.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name = 'DatabasePassword' COLLATE NOCASE";
            if (cmd.ExecuteScalar() != null)
            {
                cmd.CommandText = "SELECT password FROM DatabasePassword";
                var stored = cmd.ExecuteScalar() as string;
                if (!string.IsNullOrEmpty(stored) && stored != Setting("Jet OLEDB:Database Password"))
                    throw new OleDbException("Not a valid password.");
            }
        }
        catch (Exception ex)
        {
            inner.Dispose();
            throw ex is SqliteException se ? OleDbException.From(se) : ex;
        }
        Inner = inner;
    }

    public override void Close()
    {
        Inner?.Dispose();
        Inner = null;
    }

    /// <summary>
    /// This stub always throws NotSupportedException here, whereas System.Data.OleDb passes the new
    /// catalog name to the provider.
    /// </summary>
    public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

    public new OleDbTransaction BeginTransaction() => BeginTransaction(IsolationLevel.ReadCommitted);

    public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
    {
        if (Inner == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
        try { return new OleDbTransaction(this, Inner.BeginTransaction(isolationLevel), isolationLevel); }
        catch (SqliteException ex) { throw OleDbException.From(ex); }
    }

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => BeginTransaction(isolationLevel);

    public new OleDbCommand CreateCommand() => new() { Connection = this };
    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }
}

public sealed class OleDbTransaction : DbTransaction
{
    private readonly OleDbConnection _connection;
    private readonly IsolationLevel _isolationLevel;

    internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
    {
        _connection = connection;
        Inner = inner;
        _isolationLevel = isolationLevel;
    }

    internal SqliteTransaction Inner { get; }
    public new OleDbConnection Connection => _connection;
    protected override DbConnection DbConnection => _connection;
    public override IsolationLevel IsolationLevel => _isolationLevel;

    public override void Commit()
    {
        try { Inner.Commit(); }
        catch (SqliteException ex) { throw OleDbException.From(ex); }
    }

    public override void Rollback() => Inner.Rollback();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Inner.Dispose();
        base.Dispose(disposing);
    }
}

public sealed class OleDbConnectionStringBuilder : DbConnectionStringBuilder
{
    public string Provider
    {
        get => TryGetValue("Provider", out var v) ? v?.ToString() ?? "" : "";
        set => this["Provider"] = value;
    }

    public string DataSource
    {
        get => TryGetValue("Data Source", out var v) ? v?.ToString() ?? "" : "";
        set => this["Data Source"] = value;
    }
}

public sealed class OleDbException : DbException
{
    internal OleDbException(string message, Exception? inner = null) : base(message, inner) { }

    // Jet's wording for the failures the hub tells apart by message text.
    internal static OleDbException From(SqliteException ex)
    {
        var m = ex.Message;
        var i = m.IndexOf("no such table: ", StringComparison.Ordinal);
        if (i >= 0)
            return new OleDbException($"The Microsoft Jet database engine cannot find the input table or query '{m.Substring(i + 15).TrimEnd('.', '\'')}'.  Make sure it exists and that its name is spelled correctly.", ex);
        if (m.Contains("UNIQUE constraint failed"))
            return new OleDbException("The changes you requested to the table were not successful because they would create duplicate values in the index, primary key, or relationship.  Change the data in the field or fields that contain duplicate data, remove the index, or redefine the index to permit duplicate entries and try again.", ex);
        if (m.Contains("no such column"))
            return new OleDbException("No value given for one or more required parameters.", ex);
        if (m.Contains("datatype mismatch"))
            return new OleDbException("Data type mismatch in criteria expression.", ex);
        return new OleDbException(m, ex);
    }
}

public enum OleDbType
{
    SmallInt = 2,
    Integer = 3,
    Double = 5,
    Currency = 6,
    Date = 7,
    Boolean = 11,
    UnsignedTinyInt = 17,
    VarWChar = 202,
    LongVarWChar = 203,
}
