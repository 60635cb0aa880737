// Stand-in for the Windows-only Jet OLE DB provider (System.Data.OleDb): data reader. Values come back
// as Jet's provider returns them, by the column's declared type in stubs/rm/schema.sql: INTEGER Int32
// (Long), SMALLINT Int16, BYTE Byte, DOUBLE Double, CURRENCY Decimal, DATETIME DateTime, YESNO Boolean;
// an undeclared column (MIN/MAX of a date) holding date text comes back as DateTime. Column names
// are looked up ignoring case.
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

/// <summary>
/// Wraps a SqliteDataReader and its command, and turns each SQLite value into a CLR type chosen by
/// the column's declared type name, with any suffix such as (50) cut off. Most typed getters cast
/// GetValue's result. Read rewrites SQLite errors through OleDbException.From, and closing disposes
/// both the reader and the command.
/// </summary>
public sealed class OleDbDataReader : DbDataReader
{
    private static readonly Regex DateText = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d(\.\d+)?$");
    private readonly SqliteCommand _command;
    private readonly SqliteDataReader _inner;

    internal OleDbDataReader(SqliteCommand command, SqliteDataReader inner)
    {
        _command = command;
        _inner = inner;
    }

    public override object GetValue(int ordinal)
    {
        var v = _inner.GetValue(ordinal);
        if (v is DBNull) return v;
        var type = _inner.GetDataTypeName(ordinal).ToUpperInvariant();
        var paren = type.IndexOf('(');
        switch (paren < 0 ? type : type.Substring(0, paren))
        {
            case "INTEGER": return Convert.ToInt32(v);
            case "SMALLINT": return Convert.ToInt16(v);
            case "BYTE": return Convert.ToByte(v);
            case "DOUBLE": return Convert.ToDouble(v);
            case "CURRENCY": return Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), 4);
            case "YESNO": return Convert.ToInt64(v) != 0;
            case "DATETIME": return v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : DateTime.FromOADate(Convert.ToDouble(v));
            case "TEXT": return v is string t && DateText.IsMatch(t) ? DateTime.Parse(t, CultureInfo.InvariantCulture) : v;
            default: return v;
        }
    }

    public override int GetOrdinal(string name)
    {
        for (var i = 0; i < FieldCount; i++)
            if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
        throw new IndexOutOfRangeException(name);
    }

    public override bool Read()
    {
        try { return _inner.Read(); }
        catch (SqliteException ex) { throw OleDbException.From(ex); }
    }

    public override void Close()
    {
        _inner.Dispose();
        _command.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) Close();
        base.Dispose(disposing);
    }

    public override object this[int ordinal] => GetValue(ordinal);
    public override object this[string name] => GetValue(GetOrdinal(name));
    public override int Depth => 0;
    public override int FieldCount => _inner.FieldCount;
    public override bool HasRows => _inner.HasRows;
    public override bool IsClosed => _inner.IsClosed;
    public override int RecordsAffected => _inner.RecordsAffected;
    public override bool NextResult() => _inner.NextResult();
    public override string GetName(int ordinal) => _inner.GetName(ordinal);
    public override string GetDataTypeName(int ordinal) => _inner.GetDataTypeName(ordinal);
    /// <summary>
    /// This stub takes the field type from the current row's value, so it can differ between rows;
    /// System.Data.OleDb reports the column's type from the provider's schema.
    /// </summary>
    public override Type GetFieldType(int ordinal) => IsDBNull(ordinal) ? _inner.GetFieldType(ordinal) : GetValue(ordinal).GetType();
    public override bool IsDBNull(int ordinal) => _inner.IsDBNull(ordinal);
    public override int GetValues(object[] values)
    {
        var n = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < n; i++) values[i] = GetValue(i);
        return n;
    }
    public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
    public override byte GetByte(int ordinal) => (byte)GetValue(ordinal);
    public override long GetBytes(int ordinal, long dataOffset, byte[]? buffer, int bufferOffset, int length) => _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
    public override char GetChar(int ordinal) => _inner.GetChar(ordinal);
    public override long GetChars(int ordinal, long dataOffset, char[]? buffer, int bufferOffset, int length) => _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
    public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
    public override decimal GetDecimal(int ordinal) => (decimal)GetValue(ordinal);
    public override double GetDouble(int ordinal) => (double)GetValue(ordinal);
    public override float GetFloat(int ordinal) => (float)GetValue(ordinal);
    public override Guid GetGuid(int ordinal) => (Guid)GetValue(ordinal);
    public override short GetInt16(int ordinal) => (short)GetValue(ordinal);
    public override int GetInt32(int ordinal) => (int)GetValue(ordinal);
    public override long GetInt64(int ordinal) => (long)GetValue(ordinal);
    public override string GetString(int ordinal) => (string)GetValue(ordinal);
    public override System.Collections.IEnumerator GetEnumerator() => new DbEnumerator(this);
}
