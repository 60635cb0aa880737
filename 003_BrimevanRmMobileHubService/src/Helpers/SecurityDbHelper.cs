/*
 * Loads security data for one shopfront (groups, staff, staff-to-group links and staff passwords)
 * from the Access file "recent.mdb" in that shopfront's configured folder, through the Jet OLE DB
 * provider. Each public method looks up the file path and database password from AppConfig by
 * shopfront id, checks that the file exists, opens its own connection, runs one query and maps the
 * rows into the records at the bottom through null-tolerant reader helpers. A missing Groups,
 * StaffGroups or StaffPasswords table gives an empty result or null, while other errors are logged
 * and rethrown. The class holds no state of its own, so its methods can be called in any order.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

public static class SecurityDbHelper
{
    #region Configuration Helpers

    private static string GetDbPath(string shopfrontId)
    {
        // Ids are compared exactly and the first match wins. For example, Id "shop1" with
        // FolderPath "C:\Shop1" resolves to "C:\Shop1\recent.mdb", and an unknown id or a blank
        // folder throws before any file access.
        var config = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        if (config == null || string.IsNullOrWhiteSpace(config.FolderPath))
        {
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");
        }

        var mdbPath = System.IO.Path.Combine(config.FolderPath, "recent.mdb");
        if (string.IsNullOrWhiteSpace(mdbPath))
        {
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' has invalid folder path: '{config.FolderPath}'");
        }
        return mdbPath;
    }

    /// <summary>
    /// Gives null when the shopfront is unknown, but every caller runs GetDbPath first, so an
    /// unknown id has already thrown by the time this runs.
    /// </summary>
    private static string? GetDbPassword(string shopfrontId)
    {
        var config = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        return config?.DatabasePassword;
    }

    #endregion

    #region Connection Helper

    /// <summary>
    /// Builds a Jet connection string for the given file; the password argument is optional so the
    /// same builder works for unprotected files.
    /// </summary>
    private static string GetConnectionString(string mdbPath, string? password = null)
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

        builder["Jet OLEDB:Engine Type"] = 4;
        // Share Deny None opens the file without locking out other processes that have it open at
        // the same time.
        builder["Mode"] = "Share Deny None";

        // A null or empty password leaves the password key out entirely, so the file is opened as
        // unprotected.
        if (!string.IsNullOrEmpty(password))
        {
            builder["Jet OLEDB:Database Password"] = password;
        }
        return builder.ConnectionString;
    }

    #endregion

    #region Security Methods

    /// <summary>
    /// Reads every Groups row as it is stored; the four text fields are passed through unchanged
    /// and are not decoded here.
    /// </summary>
    public static List<SecurityGroupRow> GetGroupsAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        var groups = new List<SecurityGroupRow>();
        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            // Opening sits inside the outer try only, so a bad path, password or provider is
            // logged and rethrown rather than treated as a missing table.
            conn.Open();

            // The name column is bracketed so Jet reads it as a column and not as a keyword.
            const string sql = "SELECT group_id, [name], abbreviation, description, permissions, date_modified FROM Groups";
            try
            {
                using var cmd = new OleDbCommand(sql, conn);
                using var reader = cmd.ExecuteReader();

                // Ordinals are resolved once, before the loop. GetOrdinal throws if a column is
                // absent, which reaches the outer catch, so each of these six columns is required.
                var groupIdOrd = reader.GetOrdinal("group_id");
                var nameOrd = reader.GetOrdinal("name");
                var abbrOrd = reader.GetOrdinal("abbreviation");
                var descOrd = reader.GetOrdinal("description");
                var permOrd = reader.GetOrdinal("permissions");
                var dateModifiedOrd = reader.GetOrdinal("date_modified");

                while (reader.Read())
                {
                    groups.Add(new SecurityGroupRow(
                        GroupId: GetInt(reader, groupIdOrd),
                        EncryptedName: GetString(reader, nameOrd),
                        EncryptedAbbreviation: GetString(reader, abbrOrd),
                        EncryptedDescription: GetString(reader, descOrd),
                        EncryptedPermissions: GetString(reader, permOrd),
                        DateModified: GetNullableDateTime(reader, dateModifiedOrd)
                    ));
                }

                Logger.Log($"[SecurityDb] Loaded {groups.Count} groups from database");
            }
            catch (OleDbException ex) when (ex.Message.Contains("cannot find the input table", StringComparison.OrdinalIgnoreCase))
            {
                // Table doesn't exist - security disabled
                Logger.Log("[SecurityDb] Groups table not found - security disabled");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetGroups");
            throw;
        }

        return groups;
    }

    #region Staff Methods

    /// <summary>
    /// Returns every staff row with a positive staff_id. Unlike the group and link queries, a
    /// missing Staff table is not caught, so it is logged and rethrown.
    /// </summary>
    public static List<SecurityStaffRow> GetStaffAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        var staffList = new List<SecurityStaffRow>();
        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            conn.Open();

            // SELECT * combined with TryGetOrdinal lets the optional columns be absent from the
            // table. In that case their fields come back null, while staff_id stays required.
            const string sql = "SELECT * FROM Staff WHERE staff_id > 0";
            using var cmd = new OleDbCommand(sql, conn);
            using var reader = cmd.ExecuteReader();

            var idOrd = reader.GetOrdinal("staff_id");
            var staffNoOrd = TryGetOrdinal(reader, "barcode");
            var givenNamesOrd = TryGetOrdinal(reader, "given_names");
            var surnameOrd = TryGetOrdinal(reader, "surname");
            var docketNameOrd = TryGetOrdinal(reader, "docket_name");
            var securityNameOrd = TryGetOrdinal(reader, "security_name");

            while (reader.Read())
            {
                // A blank docket name falls back to security_name. For example, docket_name "  "
                // with security_name "JS" yields DocketName "JS", and if both are blank the
                // whitespace value or null is kept.
                var docketName = GetString(reader, docketNameOrd);
                if (string.IsNullOrWhiteSpace(docketName))
                {
                    // Try security_name as fallback
                    docketName = GetString(reader, securityNameOrd);
                }

                staffList.Add(new SecurityStaffRow(
                    StaffId: GetInt(reader, idOrd),
                    StaffNo: GetString(reader, staffNoOrd),
                    GivenNames: GetString(reader, givenNamesOrd),
                    Surname: GetString(reader, surnameOrd),
                    DocketName: docketName
                ));
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetStaff");
            throw;
        }

        return staffList;
    }

    /// <summary>
    /// Looks up one staff row by its barcode column. It returns the first matching row or null, and
    /// unlike GetStaffAsync it does not filter out non-positive staff ids.
    /// </summary>
    public static SecurityStaffRow? GetStaffByBarcodeAsync(string shopfrontId, string staffNo, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            conn.Open();

            const string sql = "SELECT * FROM Staff WHERE barcode = ?";
            using var cmd = new OleDbCommand(sql, conn);
            // OLE DB binds parameters by position, not by name, so the single "?" marker takes
            // this value. Passing the barcode as a parameter keeps it out of the SQL text.
            cmd.Parameters.Add("?", OleDbType.VarWChar).Value = staffNo;

            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Ordinals are resolved only after a row is found; the column rules and the
                // docket-name fallback match GetStaffAsync.
                var idOrd = reader.GetOrdinal("staff_id");
                var staffNoOrd = TryGetOrdinal(reader, "barcode");
                var givenNamesOrd = TryGetOrdinal(reader, "given_names");
                var surnameOrd = TryGetOrdinal(reader, "surname");
                var docketNameOrd = TryGetOrdinal(reader, "docket_name");
                var securityNameOrd = TryGetOrdinal(reader, "security_name");

                var docketName = GetString(reader, docketNameOrd);
                if (string.IsNullOrWhiteSpace(docketName))
                {
                    docketName = GetString(reader, securityNameOrd);
                }

                return new SecurityStaffRow(
                    StaffId: GetInt(reader, idOrd),
                    StaffNo: GetString(reader, staffNoOrd),
                    GivenNames: GetString(reader, givenNamesOrd),
                    Surname: GetString(reader, surnameOrd),
                    DocketName: docketName
                );
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetStaffByBarcode");
            throw;
        }

        return null;
    }

    #endregion

    #region Staff-Group Methods
    /// <summary>
    /// Returns the raw staff_id and group_id pairs in table order. Duplicates are kept and no check
    /// is made that either id exists in Staff or Groups.
    /// </summary>
    public static List<SecurityStaffGroupRow> GetStaffGroupsAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        var staffGroups = new List<SecurityStaffGroupRow>();
        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            conn.Open();

            const string sql = @"SELECT staff_id, group_id FROM StaffGroups";
            try
            {
                using var cmd = new OleDbCommand(sql, conn);
                using var reader = cmd.ExecuteReader();

                var staffIdOrd = reader.GetOrdinal("staff_id");
                var groupIdOrd = reader.GetOrdinal("group_id");

                // A null id in either column becomes 0 through GetInt, so such rows appear as
                // pairs containing 0.
                while (reader.Read())
                {
                    staffGroups.Add(new SecurityStaffGroupRow(
                        StaffId: GetInt(reader, staffIdOrd),
                        GroupId: GetInt(reader, groupIdOrd)
                    ));
                }

                Logger.Log($"[SecurityDb] Loaded {staffGroups.Count} staff-group assignments");
            }
            catch (OleDbException ex) when (ex.Message.Contains("cannot find the input table", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log("[SecurityDb] StaffGroups table not found - security disabled");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetStaffGroups");
            throw;
        }

        return staffGroups;
    }

    #endregion

    #region Staff Passwords
    /// <summary>
    /// Builds a map from staff_id to stored password, and a missing StaffPasswords table gives an
    /// empty map.
    /// </summary>
    public static Dictionary<int, string> GetStaffPasswordMapAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        var passwordMap = new Dictionary<int, string>();
        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            conn.Open();

            const string sql = "SELECT staff_id, password FROM StaffPasswords";
            try
            {
                using var cmd = new OleDbCommand(sql, conn);
                using var reader = cmd.ExecuteReader();

                var staffIdOrd = reader.GetOrdinal("staff_id");
                var passwordOrd = reader.GetOrdinal("password");

                while (reader.Read())
                {
                    var staffId = GetInt(reader, staffIdOrd);
                    // Null and empty passwords are both skipped, so a staff id absent from the map
                    // means no usable password. When staff_id repeats, the last row read
                    // overwrites earlier ones.
                    var pass = GetString(reader, passwordOrd) ?? "";
                    if (!string.IsNullOrEmpty(pass))
                    {
                        passwordMap[staffId] = pass;
                    }
                }
            }
            catch (OleDbException ex) when (ex.Message.Contains("cannot find the input table", StringComparison.OrdinalIgnoreCase))
            {
                Logger.Log("[SecurityDb] StaffPasswords table not found");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetStaffPassword");
            throw;
        }

        return passwordMap;
    }

    // Fetch single password
    public static string? GetStaffPasswordAsync(string shopfrontId, int staffId, CancellationToken cancellationToken = default)
    {
        // Fetches the password for one staff id. It returns null when no row matches or the table
        // is missing; a row whose password is NULL gives an empty string, because DBNull converts
        // to "".
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        try
        {
            Logger.Log(GetConnectionString(mdbPath));
            using var conn = new OleDbConnection(GetConnectionString(mdbPath, password));
            conn.Open();

            const string sql = "SELECT password FROM StaffPasswords WHERE staff_id = ?";
            try
            {
                using var cmd = new OleDbCommand(sql, conn);
                cmd.Parameters.Add("?", OleDbType.Integer).Value = staffId;

                // ExecuteScalar returns only the first column of the first matching row, so any
                // further rows for the same id are ignored.
                var result = cmd.ExecuteScalar();
                return result?.ToString();
            }
            catch (OleDbException ex) when (ex.Message.Contains("cannot find the input table", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetStaffPassword");
            throw;
        }
    }
    #endregion

    #endregion

    #region Helper Methods

    /// <summary>
    /// Turns any lookup failure into -1. The Get helpers treat -1 as an absent column and return
    /// their default value instead of throwing.
    /// </summary>
    private static int TryGetOrdinal(OleDbDataReader reader, string name)
    {
        try
        {
            return reader.GetOrdinal(name);
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns null for a missing column or a NULL value; other values go through ToString, so a
    /// numeric barcode 1234 becomes "1234".
    /// </summary>
    private static string? GetString(OleDbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return null;
        return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();
    }

    /// <summary>
    /// Returns 0 for both a missing column and a NULL value, so 0 cannot be told apart from absent.
    /// Convert.ToInt32 throws on text that is not numeric, and it rounds fractional numbers to the
    /// nearest even integer.
    /// </summary>
    private static int GetInt(OleDbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return 0;
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Returns null for a missing column or a NULL value; values that are not dates go through
    /// Convert.ToDateTime and throw if they cannot be parsed.
    /// </summary>
    private static DateTime? GetNullableDateTime(OleDbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return null;
        if (reader.IsDBNull(ordinal)) return null;
        return Convert.ToDateTime(reader.GetValue(ordinal));
    }
    #endregion

    #region Domain DTOs

    /// <summary>
    /// One Groups row. The text fields hold the column values unchanged, and DateModified is null
    /// when the column is NULL.
    /// </summary>
    public sealed record SecurityGroupRow(
        int GroupId,
        string? EncryptedName,
        string? EncryptedAbbreviation,
        string? EncryptedDescription,
        string? EncryptedPermissions,
        DateTime? DateModified);

    /// <summary>
    /// One Staff row; every field except StaffId may be null when its column is missing or empty.
    /// </summary>
    public sealed record SecurityStaffRow(
        int StaffId,
        string? StaffNo,
        string? GivenNames,
        string? Surname,
        string? DocketName);

    /// <summary>
    /// One row of the staff-to-group link table, with either id set to 0 when its column is NULL.
    /// </summary>
    public sealed record SecurityStaffGroupRow(
        int StaffId,
        int GroupId);


    #endregion
}
