// Stand-in for the Windows-only Jet OLE DB provider (System.Data.OleDb): command and parameters.
// The hub's Jet SQL runs as written, but for what SQLite reads differently: SELECT [DISTINCT] TOP n
// becomes LIMIT n, one-argument ISNULL(x) NULL IS (x), Now() local time, @@IDENTITY
// last_insert_rowid(), True/False -1/0, the column name transaction [transaction]. Markers bind by
// position, as Jet does: every ? and every @Name marker takes the next parameter, whatever its name.
// Values are converted to the column's Jet type the way the provider coerces them (current culture
// for text): Yes/No -1/0, Currency from text or number, dates as "yyyy-MM-dd HH:mm:ss[.fff]" text.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbCommand : DbCommand
{
    private readonly OleDbParameterCollection _parameters = new();

    public OleDbCommand() { }
    public OleDbCommand(string commandText) => CommandText = commandText;
    public OleDbCommand(string commandText, OleDbConnection connection) : this(commandText) => Connection = connection;
    public OleDbCommand(string commandText, OleDbConnection connection, OleDbTransaction? transaction) : this(commandText, connection) => Transaction = transaction;

    public override string CommandText { get; set; } = "";
    public override int CommandTimeout { get; set; } = 30;
    public override CommandType CommandType { get; set; } = CommandType.Text;
    public override bool DesignTimeVisible { get; set; }
    public override UpdateRowSource UpdatedRowSource { get; set; }
    public new OleDbConnection? Connection { get; set; }
    public new OleDbTransaction? Transaction { get; set; }
    public new OleDbParameterCollection Parameters => _parameters;

    protected override DbConnection? DbConnection { get => Connection; set => Connection = (OleDbConnection?)value; }
    protected override DbTransaction? DbTransaction { get => Transaction; set => Transaction = (OleDbTransaction?)value; }
    protected override DbParameterCollection DbParameterCollection => _parameters;

    /// <summary>
    /// Empty here; the System.Data.OleDb command asks the provider to cancel a running command.
    /// </summary>
    public override void Cancel() { }
    /// <summary>
    /// Does nothing here; the System.Data.OleDb command prepares the statement on the provider.
    /// </summary>
    public override void Prepare() { }
    protected override DbParameter CreateDbParameter() => new OleDbParameter();

    public override int ExecuteNonQuery()
    {
        using var cmd = Build();
        try { return cmd.ExecuteNonQuery(); }
        catch (SqliteException ex) { throw OleDbException.From(ex); }
    }

    public override object? ExecuteScalar()
    {
        using var reader = ExecuteReader();
        return reader.Read() ? reader.GetValue(0) : null;
    }

    public new OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
    {
        var cmd = Build();
        try { return new OleDbDataReader(cmd, cmd.ExecuteReader(behavior)); }
        catch (SqliteException ex) { cmd.Dispose(); throw OleDbException.From(ex); }
        catch { cmd.Dispose(); throw; }
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    private SqliteCommand Build()
    {
        var inner = Connection?.Inner ?? throw new InvalidOperationException("The command requires an open and available Connection. The connection's current state is closed.");
        var sql = JetSql.Rewrite(CommandText, out var markers);
        if (markers > _parameters.Count) throw new OleDbException("No value given for one or more required parameters.");
        var cmd = inner.CreateCommand();
        cmd.CommandText = sql;
        cmd.CommandTimeout = CommandTimeout;
        cmd.Transaction = Transaction?.Inner;
        for (var i = 0; i < markers; i++)
            cmd.Parameters.AddWithValue("@p" + (i + 1), _parameters[i].ToJetValue());
        return cmd;
    }
}

internal static class JetSql
{
    private static readonly Regex Top = new(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
    private static readonly Regex Words = new(@"@@IDENTITY\b|\bNow\s*\(\s*\)|\bISNULL\s*\(|\bTrue\b|\bFalse\b|\btransaction\b|\?|@\w+", RegexOptions.IgnoreCase);

    // Rewrites the parts outside 'text', "text" and [names]; returns the number of parameter markers.
    public static string Rewrite(string sql, out int markers)
    {
        var n = 0;
        string? limit = null;
        var sb = new StringBuilder(sql.Length + 16);
        foreach (Match part in Regex.Matches(sql, @"'(?:[^']|'')*'?|""(?:[^""]|"""")*""?|\[[^\]]*\]?|[^'""\[]+"))
        {
            var text = part.Value;
            if (text[0] is '\'' or '"' or '[') { sb.Append(text); continue; }
            if (part.Index == 0)
                text = Top.Replace(text, m => { limit = m.Groups[2].Value; return m.Groups[1].Value; });
            sb.Append(Words.Replace(text, m => m.Value.ToUpperInvariant() switch
            {
                "@@IDENTITY" => "last_insert_rowid()",
                "TRUE" => "-1",
                "FALSE" => "0",
                "?" => "@p" + ++n,
                var w when w.StartsWith("ISNULL") => "NULL IS (",
                var w when w.StartsWith("NOW") => "strftime('%Y-%m-%d %H:%M:%S','now','localtime')",
                "TRANSACTION" => "[transaction]",
                _ => "@p" + ++n,
            }));
        }
        markers = n;
        return limit == null ? sb.ToString() : sb.ToString().TrimEnd().TrimEnd(';') + " LIMIT " + limit;
    }
}

public sealed class OleDbParameter : DbParameter
{
    public OleDbParameter() { }
    public OleDbParameter(string name, OleDbType type, int size = 0) { ParameterName = name; OleDbType = type; Size = size; }

    public OleDbType OleDbType { get; set; } = OleDbType.VarWChar;
    public override DbType DbType { get; set; } = DbType.String;
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public override bool IsNullable { get; set; }
    public override string ParameterName { get; set; } = "";
    public override int Size { get; set; }
    public override string SourceColumn { get; set; } = "";
    public override bool SourceColumnNullMapping { get; set; }
    public override object? Value { get; set; }
    /// <summary>
    /// Empty here, so DbType keeps whatever was set; the System.Data.OleDb parameter resets it so
    /// that it is inferred again from the value.
    /// </summary>
    public override void ResetDbType() { }

    // The value as stored in the SQLite file for this Jet type.
    internal object ToJetValue()
    {
        var v = Value ?? throw new OleDbException($"Parameter {ParameterName} has no default value.");
        if (v is DBNull) return v;
        try
        {
            return OleDbType switch
            {
                OleDbType.Boolean => v is string s ? (bool.Parse(s) ? -1 : 0) : Convert.ToDouble(v) != 0 ? -1 : 0,
                OleDbType.Currency => (double)Convert.ToDecimal(v),
                OleDbType.Date => JetDate.Format(Convert.ToDateTime(v)),
                OleDbType.Double => Convert.ToDouble(v),
                OleDbType.Integer => Convert.ToInt32(v),
                OleDbType.SmallInt => Convert.ToInt16(v),
                OleDbType.UnsignedTinyInt => Convert.ToByte(v),
                _ => Convert.ToString(v, CultureInfo.CurrentCulture) ?? "",
            };
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
        {
            throw new OleDbException("Data type mismatch in criteria expression.", ex);
        }
    }
}

internal static class JetDate
{
    // DateTime.MinValue goes in as Jet's day zero, as an OLE date does.
    public static string Format(DateTime d) =>
        (d.Ticks == 0 ? new DateTime(1899, 12, 30) : d).ToString(d.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
}

public sealed class OleDbParameterCollection : DbParameterCollection
{
    private readonly List<OleDbParameter> _items = new();

    public OleDbParameter Add(string name, OleDbType type) => Add(name, type, 0);

    public OleDbParameter Add(string name, OleDbType type, int size)
    {
        var p = new OleDbParameter(name, type, size);
        _items.Add(p);
        return p;
    }

    public new OleDbParameter this[int index] => _items[index];

    public override int Count => _items.Count;
    public override object SyncRoot => _items;
    public override int Add(object value) { _items.Add((OleDbParameter)value); return _items.Count - 1; }
    public override void AddRange(Array values) { foreach (var v in values) Add(v); }
    public override void Clear() => _items.Clear();
    public override bool Contains(object value) => _items.Contains((OleDbParameter)value);
    public override bool Contains(string value) => IndexOf(value) >= 0;
    public override void CopyTo(Array array, int index) => ((System.Collections.ICollection)_items).CopyTo(array, index);
    public override System.Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();
    public override int IndexOf(object value) => _items.IndexOf((OleDbParameter)value);
    public override int IndexOf(string parameterName) => _items.FindIndex(p => p.ParameterName == parameterName);
    public override void Insert(int index, object value) => _items.Insert(index, (OleDbParameter)value);
    public override void Remove(object value) => _items.Remove((OleDbParameter)value);
    public override void RemoveAt(int index) => _items.RemoveAt(index);
    public override void RemoveAt(string parameterName) => _items.RemoveAt(IndexOf(parameterName));
    protected override DbParameter GetParameter(int index) => _items[index];
    protected override DbParameter GetParameter(string parameterName) => _items[IndexOf(parameterName)];
    protected override void SetParameter(int index, DbParameter value) => _items[index] = (OleDbParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => _items[IndexOf(parameterName)] = (OleDbParameter)value;
}
