/*
 * Saves invoices, sales orders and laybys from the mobile hub into a shopfront's Access database
 * ("recent.mdb") through the Jet OLE DB provider, and offers small lookups such as the connection
 * test, tax codes and defaults. Each Save method opens one connection and does its reads first,
 * outside any transaction: the system version, the latest existing date, tax codes, the optional
 * price calculations and promotion lookups. It then begins a ReadCommitted transaction and reuses
 * a single OleDbCommand for every insert. New ids come from NextTableId, which overwrites that
 * shared command's text and clears its parameters, so each record takes its id before its insert
 * parameters are added. Any exception inside the try, cancellation included, rolls the whole save
 * back and comes back as a failed result rather than a thrown exception.
 */
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using Brimevan.Rm.MobileHub.Service.Db.Entities;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db;

/// <summary>
/// Stateless helper: every public Save call builds its own connection from the shopfront settings,
/// and the lookup methods work on a connection the caller already opened.
/// </summary>
public static class WriteTransactionDbHelper
{
    /// <summary>
    /// Upper bound applied by AppendTransactionRaisedComment to the Comments text of a backdated
    /// transaction.
    /// </summary>
    private const int MaxCommentsLength = 225;

    /// <summary>
    /// Resolves the database file for a shopfront id by exact, case-sensitive match against the
    /// configured shopfronts; the file name inside the folder is always "recent.mdb".
    /// </summary>
    private static string GetDbPath(string shopfrontId)
    {
        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        // A shopfront that is configured but has a blank folder path is rejected the same way as
        // an unknown id, so callers never get a path relative to the working directory.
        if (shopfront == null || string.IsNullOrWhiteSpace(shopfront.FolderPath))
        {
            // This throws before the Save methods enter their try blocks, so an unknown shopfront
            // reaches the caller as an exception, not as a failed result.
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");
        }
        return Path.Combine(shopfront.FolderPath, "recent.mdb");
    }

    /// <summary>
    /// Returns null both when the shopfront is unknown and when it has no password;
    /// GetConnectionString then leaves the password key out.
    /// </summary>
    private static string? GetDbPassword(string shopfrontId)
    {
        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        return shopfront?.DatabasePassword;
    }

    /// <summary>
    /// Builds a Jet 4.0 OLE DB connection string for an .mdb file, adding the database password
    /// only when one is given.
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
        // "Share Deny None" opens the file without locking other processes out, so other programs
        // can keep the same database open while the hub writes to it.
        builder["Mode"] = "Share Deny None";

        // An empty string counts as no password, same as null, so the key is never written with an
        // empty value.
        if (!string.IsNullOrEmpty(password))
        {
            builder["Jet OLEDB:Database Password"] = password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Returns the newest Docket date, or null when the table is empty or the query fails for any
    /// reason; SaveInvoice then skips the backdating check.
    /// </summary>
    private static DateTime? GetLatestDocketDate(OleDbConnection conn)
    {
        try
        {
            var sql = "SELECT MAX(docket_date) FROM Docket";
            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            // MAX over an empty table yields DBNull rather than null, so both are treated as "no
            // previous docket".
            if (result == null || result == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDateTime(result);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same pattern as GetLatestDocketDate for the SalesOrder table: null on empty table or on any
    /// error, which disables the backdating check in SaveSalesOrder.
    /// </summary>
    private static DateTime? GetLatestSalesOrderDate(OleDbConnection conn)
    {
        try
        {
            var sql = "SELECT MAX(salesorder_date) FROM SalesOrder";
            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            if (result == null || result == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDateTime(result);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same pattern for the Layby table; SaveLayby compares the incoming layby date against this
    /// value.
    /// </summary>
    private static DateTime? GetLatestLaybyDate(OleDbConnection conn)
    {
        try
        {
            var sql = "SELECT MAX(layby_date) FROM Layby";
            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 30;
            var result = cmd.ExecuteScalar();
            if (result == null || result == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDateTime(result);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Formats as day/month/two-digit year followed by a 12-hour time with AM/PM and no space
    /// before it; the invariant culture keeps the slashes and AM/PM markers fixed whatever the
    /// machine's regional settings are.
    /// </summary>
    private static string FormatTransactionRaisedDate(DateTime date)
    {
        return date.ToString("dd/MM/yy h:mmtt", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces the Comments text for a transaction whose date was moved forward, recording the
    /// date it originally carried.
    /// </summary>
    private static string AppendTransactionRaisedComment(string? existingComments, DateTime originalDate)
    {
        var raisedComment = $"(Created on {FormatTransactionRaisedDate(originalDate)})";

        // Null, empty or whitespace-only comments are replaced entirely by the note, so no leading
        // space appears.
        if (string.IsNullOrWhiteSpace(existingComments))
        {
            return raisedComment;
        }

        // The 1 is the separating space. The note is 28 or 29 characters depending on whether the
        // hour has one or two digits, so existing comments of up to about 196 characters still get
        // the note appended.
        var newLength = existingComments.Length + 1 + raisedComment.Length;
        // When the note does not fit, it is dropped rather than shortening the user's text to make
        // room. For example, 200 existing characters plus 1 plus 28 is 229, over 225, so the 200
        // characters come back unchanged.
        if (newLength > MaxCommentsLength)
        {
            if (existingComments.Length <= MaxCommentsLength)
            {
                return existingComments;
            }

            // Only comments already longer than the limit are cut, to the first 225 characters;
            // for example 300 characters become 225 and still get no note.
            return existingComments.Substring(0, MaxCommentsLength);
        }

        // Reached only when the combined length is at most 225, so the result never exceeds
        // MaxCommentsLength.
        return existingComments + " " + raisedComment;
    }

    /// <summary>
    /// Checks whether the .mdb in a folder can be opened, returning a tuple instead of throwing:
    /// (true, false, null) on success, (false, true, message) when the provider's error mentions a
    /// password, and (false, false, reason) otherwise.
    /// </summary>
    public static (bool success, bool needsPassword, string? error) TestDatabaseConnection(string folderPath, string? password = null)
    {
        var mdbPath = Path.Combine(folderPath, "recent.mdb");

        // A missing file is reported without trying the provider, and needsPassword stays false so
        // the caller does not prompt for a password.
        if (!File.Exists(mdbPath))
        {
            return (false, false, $"Database file not found: {mdbPath}");
        }

        try
        {
            var connStr = GetConnectionString(mdbPath, password);
            using var conn = new OleDbConnection(connStr);
            // Opening is the whole test; the connection is disposed right away by the using
            // declaration.
            conn.Open();
            return (true, false, null);
        }
        catch (OleDbException ex) when (
            ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase) ||
            ex.Message.Contains("Not a valid password", StringComparison.OrdinalIgnoreCase))
        {
            return (false, true, "Database requires a password");
        }
        catch (Exception ex)
        {
            return (false, false, ex.Message);
        }
    }

    /// <summary>
    /// Reads the 'version' row of the System table as text, used by several AddSqlInsertParameters
    /// overloads; if the row is missing, its value is null, or the query fails, the fixed string
    /// "12.5" is returned instead.
    /// </summary>
    public static string GetSystemVersion(OleDbConnection conn)
    {
        try
        {
            using var command = new OleDbCommand("SELECT sysvalue FROM System WHERE sysfield = 'version'", conn);
            var result = command.ExecuteScalar();
            return result?.ToString() ?? "12.5";
        }
        catch
        {
            return "12.5";
        }
    }

    /// <summary>
    /// Reads the sales tax code from the Stock row with stock_id 0, which serves as the default
    /// sell tax for price calculations; returns "GST" when there is no such row, a null value, or
    /// any error.
    /// </summary>
    public static string GetDefaultSellTax(OleDbConnection conn)
    {
        try
        {
            using var command = new OleDbCommand("SELECT sales_tax FROM Stock WHERE stock_id = 0", conn);
            var result = command.ExecuteScalar();
            return result?.ToString() ?? "GST";
        }
        catch
        {
            return "GST";
        }
    }

    /// <summary>
    /// Same lookup as GetDefaultSellTax but for the goods_tax column, giving the default cost tax
    /// code, with the same "GST" fallback.
    /// </summary>
    public static string GetDefaultCostTax(OleDbConnection conn)
    {
        try
        {
            using var command = new OleDbCommand("SELECT goods_tax FROM Stock WHERE stock_id = 0", conn);
            var result = command.ExecuteScalar();
            return result?.ToString() ?? "GST";
        }
        catch
        {
            return "GST";
        }
    }

    /// <summary>
    /// Loads every TaxCodes row, mapping DBNull percentage and tax_type to 0; an empty table yields
    /// an empty list.
    /// </summary>
    public static List<TaxCode> GetTaxCodes(OleDbConnection conn)
    {
        var taxCodes = new List<TaxCode>();
        try
        {
            var sql = "SELECT code, description, percentage, tax_type FROM TaxCodes";
            using var cmd = new OleDbCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var taxCode = new TaxCode
                {
                    Code = reader["code"]?.ToString() ?? string.Empty,
                    Description = reader["description"]?.ToString() ?? string.Empty,
                    Percentage = reader["percentage"] != DBNull.Value ? Convert.ToDouble(reader["percentage"]) : 0.0,
                    Tax_Type = reader["tax_type"] != DBNull.Value ? Convert.ToInt32(reader["tax_type"]) : 0
                };
                taxCodes.Add(taxCode);
            }
        }
        catch
        {
            // On any failure the single GST entry at 10 percent with tax type 2 is appended after
            // whatever rows were already read, so a failure partway through returns those rows
            // plus the fallback.
            taxCodes.Add(new TaxCode { Code = "GST", Percentage = 10.0, Tax_Type = 2 });
        }
        return taxCodes;
    }

    /// <summary>
    /// Returns the Commission value of one staff member, or 0 when the staff row is missing, the
    /// value is null, or the query fails; SaveInvoice passes it to the docket calculations.
    /// </summary>
    public static decimal GetStaffCommissionPercentage(OleDbConnection conn, int staffId)
    {
        try
        {
            var sql = "SELECT Commission FROM Staff WHERE Staff_Id = @StaffId";
            using var cmd = new OleDbCommand(sql, conn);
            // The value is bound as a typed integer parameter; OleDb matches parameters by
            // position, so the "@StaffId" name in the SQL and the collection only has to line up
            // in order.
            cmd.Parameters.Add("@StaffId", OleDbType.Integer).Value = staffId;
            var result = cmd.ExecuteScalar();
            if (result != null && result != DBNull.Value)
            {
                return Convert.ToDecimal(result);
            }
        }
        catch
        {
        }
        return 0m;
    }

    /// <summary>
    /// Maps each requested stock id to its Bonus, with DBNull read as 0; ids that have no Stock row
    /// are simply absent from the dictionary.
    /// </summary>
    public static Dictionary<double, decimal> GetStockBonuses(OleDbConnection conn, IEnumerable<double> stockIds)
    {
        var bonuses = new Dictionary<double, decimal>();
        // Duplicates are removed before building the IN list, and an empty input returns an empty
        // dictionary without querying, since "IN ()" would not be valid SQL.
        var ids = stockIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return bonuses;
        }

        try
        {
            // Ids are doubles, written with the invariant culture so the decimal separator is
            // always a period; for example 12 and 40.5 become "12,40.5".
            var idList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            var sql = $"SELECT Stock_Id, Bonus FROM Stock WHERE Stock_Id IN ({idList})";
            using var cmd = new OleDbCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var stockId = Convert.ToDouble(reader["Stock_Id"]);
                var bonus = reader["Bonus"] != DBNull.Value ? Convert.ToDecimal(reader["Bonus"]) : 0m;
                // The indexer assignment means a Stock_Id returned twice keeps the later row's
                // bonus instead of throwing.
                bonuses[stockId] = bonus;
            }
        }
        catch
        {
        }
        return bonuses;
    }

    /// <summary>
    /// Gets promotion item information for the specified stock IDs.
    /// Returns a dictionary mapping Stock_Id to PromotionItemInfo (ItemsId and PromotionId).
    /// </summary>
    public static Dictionary<double, PromotionItemInfo> GetPromotionItems(OleDbConnection conn, IEnumerable<double> stockIds)
    {
        // Result keyed by stock id; when a stock id appears in several Promotion_Items rows, the
        // last row read wins.
        var promotionItems = new Dictionary<double, PromotionItemInfo>();
        var ids = stockIds.Distinct().ToList();
        // An empty id set returns an empty dictionary without touching the database.
        if (ids.Count == 0)
        {
            return promotionItems;
        }

        try
        {
            var idList = string.Join(",", ids.Select(id => id.ToString(CultureInfo.InvariantCulture)));
            var sql = $"SELECT items_id, stock_id, promotion_id FROM Promotion_Items WHERE stock_id IN ({idList})";
            using var cmd = new OleDbCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var stockId = Convert.ToDouble(reader["stock_id"]);
                var promoInfo = new PromotionItemInfo
                {
                    ItemsId = Convert.ToInt32(reader["items_id"]),
                    PromotionId = Convert.ToInt32(reader["promotion_id"]),
                    PriceType = 0 // Default, will be updated below
                };
                promotionItems[stockId] = promoInfo;
            }
            // The reader is closed explicitly before the loop so the same connection can run the
            // follow-up pricing_type queries.
            reader.Close();

            // Get pricing_type for each Promotion_Id
            foreach (var promoInfo in promotionItems.Values)
            {
                try
                {
                    // The SQL uses a positional "?" placeholder; OleDb binds by position, so the
                    // parameter name given below is only a label.
                    var pricingTypeSql = "SELECT pricing_type FROM Promotions WHERE promotion_id = ?";
                    using var pricingCmd = new OleDbCommand(pricingTypeSql, conn);
                    pricingCmd.Parameters.Add("@promotion_id", OleDbType.Integer).Value = promoInfo.PromotionId;
                    var pricingResult = pricingCmd.ExecuteScalar();
                    // A missing Promotions row or a null pricing_type leaves PriceType at 0.
                    if (pricingResult != null && pricingResult != DBNull.Value)
                    {
                        promoInfo.PriceType = Convert.ToInt32(pricingResult);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one promotion is logged and skipped, so the other entries
                    // still get their pricing type.
                    Logger.LogWarning($"Could not get pricing_type for promotion_id {promoInfo.PromotionId}: {ex.Message}");
                }
            }

            Logger.Log($"GetPromotionItems: Found {promotionItems.Count} promotion items for stock IDs: {idList}");
        }
        catch (Exception ex)
        {
            // On an outer failure the dictionary holds whatever was collected so far, and
            // promotion activity is then logged as skipped for lines that have no entry.
            Logger.LogError(ex, $"Error getting promotion items for stock IDs: {string.Join(",", ids)}");
        }
        return promotionItems;
    }

    /// <summary>
    /// Returns one more than the highest id in the table mapped from the enum value, running the
    /// query on the given command so it sees rows inserted earlier in the same transaction.
    /// </summary>
    public static int NextTableId(RmTableTypes table, OleDbCommand command)
    {
        // {0} is the table name and {1} the id column; IIF/ISNULL turns null ids into 0 before
        // MAX. On an empty table MAX still returns NULL, which the reader check below turns into
        // 0.
        var sqlGetNextId = "Select Max( IIF(ISNULL([{1}]),0,[{1}])  ) As NextId From [{0}]";

        var nextId = 0;

        string sql;
        switch (table)
        {
            case RmTableTypes.Audit:
                sql = string.Format(sqlGetNextId, "Audit", "audit_id");
                break;
            case RmTableTypes.Docket:
                sql = string.Format(sqlGetNextId, "Docket", "Docket_id");
                break;
            case RmTableTypes.DocketAddress:
                sql = string.Format(sqlGetNextId, "DocketAddress", "line_id");
                break;
            case RmTableTypes.DocketDesc:
                sql = string.Format(sqlGetNextId, "DocketDesc", "line_id");
                break;
            case RmTableTypes.DocketLine:
                sql = string.Format(sqlGetNextId, "DocketLine", "line_id");
                break;
            case RmTableTypes.DocketPackages:
                sql = string.Format(sqlGetNextId, "DocketPackages", "line_id");
                break;
            case RmTableTypes.Payments:
                sql = string.Format(sqlGetNextId, "Payments", "Payment_id");
                break;
            case RmTableTypes.SalesOrder:
                sql = string.Format(sqlGetNextId, "SalesOrder", "salesorder_id");
                break;
            case RmTableTypes.SalesOrderAddress:
                sql = string.Format(sqlGetNextId, "SalesOrderAddress", "line_id");
                break;
            case RmTableTypes.SalesOrderDesc:
                sql = string.Format(sqlGetNextId, "SalesOrderDesc", "line_id");
                break;
            case RmTableTypes.SalesOrderLine:
                sql = string.Format(sqlGetNextId, "SalesOrderLine", "line_id");
                break;
            case RmTableTypes.Layby:
                sql = string.Format(sqlGetNextId, "Layby", "Layby_id");
                break;
            case RmTableTypes.LaybyAddress:
                sql = string.Format(sqlGetNextId, "LaybyAddress", "line_id");
                break;
            case RmTableTypes.LaybyDesc:
                sql = string.Format(sqlGetNextId, "LaybyDesc", "line_id");
                break;
            case RmTableTypes.LaybyLine:
                sql = string.Format(sqlGetNextId, "LaybyLine", "line_id");
                break;
            case RmTableTypes.LaybyPackages:
                sql = string.Format(sqlGetNextId, "LaybyPackages", "line_id");
                break;
            case RmTableTypes.AuditEmailTransactions:
                sql = string.Format(sqlGetNextId, "AuditEmailTransactions", "Audit_Email_Id");
                break;
            case RmTableTypes.PromotionActivity:
                sql = string.Format(sqlGetNextId, "Promotion_Activity", "activity_id");
                break;
            default:
                // Any enum value without a case here is rejected before the command is touched.
                throw new ArgumentException($"Table type {table} not supported", nameof(table));
        }

        // This overwrites the shared command's text and clears its parameters, so callers must
        // fetch ids before calling AddSqlInsertParameters, never between building an insert and
        // executing it.
        command.CommandText = sql;
        command.Parameters.Clear();

        using (var reader = command.ExecuteReader())
        {
            if (reader != null && reader.HasRows)
            {
                reader.Read();
                // NULL from an empty table leaves nextId at 0. For example an empty Docket table
                // gives id 1, and a highest Docket_id of 57 gives 58.
                if (!reader.IsDBNull(0))
                {
                    nextId = Convert.ToInt32(reader.GetValue(0));
                }
            }

            // Closing the reader before returning frees the command and connection for the insert
            // that follows.
            reader?.Close();
        }

        return nextId + 1;
    }

    /// <summary>
    /// Runs the insert or update currently on the command and throws when no row was affected, so a
    /// statement that silently does nothing aborts and rolls back the whole save; it returns true
    /// whenever it returns at all.
    /// </summary>
    private static bool ExecuteCommandRecord(OleDbCommand command)
    {
        var rowCount = command.ExecuteNonQuery();
        if (rowCount < 1)
        {
            throw new Exception($"Could not save record: {command.CommandText}");
        }
        return rowCount > 0;
    }

    /// <summary>
    /// Saves a complete invoice in one transaction: the docket header, delivery address, payments,
    /// standalone lines, packages with their component lines, audit rows, stock adjustments, serial
    /// numbers, promotion activity and the email audit. It returns a result with the new docket id,
    /// or Success false with a message.
    /// </summary>
    public static SaveInvoiceResult SaveInvoice(string shopfrontId, Docket invoice, bool calculatePrices = true, CancellationToken cancellationToken = default)
    {
        var result = new SaveInvoiceResult { Success = false };

        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        // This check and GetDbPath run outside the try, so a missing file or unknown shopfront is
        // thrown to the caller, not returned as a failed result.
        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        OleDbTransaction? tx = null;

        using (var conn = new OleDbConnection(GetConnectionString(mdbPath, password)))
        using (var command = new OleDbCommand())
        {
            // One command object serves every statement of the save; a 60-second timeout applies
            // to each execution.
            command.CommandTimeout = 60;
            try
            {
                conn.Open();

                // All reads up to BeginTransaction run on the open connection without a
                // transaction; they only gather lookup data and adjust the in-memory invoice.
                var sysVersion = GetSystemVersion(conn);

                var latestDocketDate = GetLatestDocketDate(conn);
                // An invoice dated before the newest existing docket is moved to the current time,
                // and its original date is recorded in the comments. This keeps docket dates from
                // going backwards; if the latest date cannot be read, no change is made.
                if (latestDocketDate.HasValue && invoice.Docket_Date < latestDocketDate.Value)
                {
                    var originalDate = invoice.Docket_Date;
                    invoice.Docket_Date = DateTime.Now;
                    invoice.Comments = AppendTransactionRaisedComment(invoice.Comments, originalDate);
                }

                var taxCodes = GetTaxCodes(conn);
                var defaultSellTax = GetDefaultSellTax(conn);
                var defaultCostTax = GetDefaultCostTax(conn);

                if (calculatePrices)
                {
                    var staffCommission = GetStaffCommissionPercentage(conn, invoice.Staff_Id);
                    // Stock ids for bonuses come from standalone lines plus the Package_Id of each
                    // package line, so a package's bonus is looked up by the package id itself.
                    var stockIdsFromLines = invoice.DocketLines.Where(x => x.Package_Id == 0).Select(x => x.Stock_Id)
                        .Concat(invoice.PackageLines.Select(x => x.Package_Id)).Distinct();
                    var stockBonuses = GetStockBonuses(conn, stockIdsFromLines);

                    var calcHelper = new TransactionCalculationHelper(taxCodes, defaultSellTax, defaultCostTax);
                    // The calculation helper receives the loaded tax codes, default taxes, staff
                    // commission and bonuses and updates the invoice's values before anything is
                    // written.
                    calcHelper.ProcessDocketCalculations(invoice, staffCommission, stockBonuses);
                }

                // Get promotion items for promotional lines
                var promotionStockIds = invoice.DocketLines
                    .Where(x => x.IsPromotion && x.Package_Id == 0)
                    .Select(x => x.Stock_Id)
                    .Distinct();
                var promotionItems = GetPromotionItems(conn, promotionStockIds);

                // From here every statement shares this transaction through the command, so a
                // later failure undoes the header and every line already inserted.
                tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                command.Connection = conn;
                command.Transaction = tx;

                // The customer id is read once and copied onto the address, every line, every
                // package and the email audit so child rows match the header.
                var customerId = invoice.Customer_Id;
                var docketId = NextTableId(RmTableTypes.Docket, command);
                invoice.Docket_Id = docketId;
                // The transaction code is forced to "IV" whatever the incoming invoice carried.
                invoice.Transaction = "IV";

                invoice.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);

                // Cancellation throws inside the try, so the catch rolls back and the caller gets
                // a failed result, not an OperationCanceledException.
                cancellationToken.ThrowIfCancellationRequested();

                // An address is saved only when present and IsValid() passes; otherwise no
                // DocketAddress row is written.
                if (invoice.DeliveryAddress != null && invoice.DeliveryAddress.IsValid())
                {
                    invoice.DeliveryAddress.Line_Id = NextTableId(RmTableTypes.DocketAddress, command);
                    invoice.DeliveryAddress.Docket_Id = docketId;
                    invoice.DeliveryAddress.Customer_Id = customerId;
                    invoice.DeliveryAddress.AddSqlInsertParameters(command, sysVersion);
                    ExecuteCommandRecord(command);
                }

                foreach (var payment in invoice.Payments)
                {
                    // Each payment gets its own fresh id and the invoice's final date, which may
                    // be the reset one from the backdating check above.
                    payment.Payment_Id = NextTableId(RmTableTypes.Payments, command);
                    payment.Docket_Id = docketId;
                    payment.Docket_Date = invoice.Docket_Date;
                    // A payment with no type is saved as "Account".
                    payment.PaymentType ??= "Account";
                    payment.AddSqlInsertParameters(command);
                    ExecuteCommandRecord(command);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Standalone lines are those with Package_Id 0; package component lines are saved
                // separately below under their package.
                SaveDocketLines(invoice.DocketLines.Where(x => x.Package_Id == 0).ToList(), docketId, customerId, sysVersion, command, cancellationToken, false, "IV", invoice.Docket_Date, promotionItems, taxCodes);

                foreach (var package in invoice.PackageLines)
                {
                    package.Line_Id = NextTableId(RmTableTypes.DocketPackages, command);
                    package.Docket_Id = docketId;
                    package.Customer_Id = customerId;

                    // Components are saved with isPackageComponent true, which gives their audit
                    // rows type "PS", and with no promotion dictionary, so no promotion activity
                    // is written for them.
                    SaveDocketLines(package.DocketLines, docketId, customerId, sysVersion, command, cancellationToken, true, "IV", invoice.Docket_Date, null, taxCodes);

                    package.Min_Line = package.DocketLines.OrderBy(x => x.Line_Id).FirstOrDefault()?.Line_Id ?? 0;
                    package.Max_Line = package.DocketLines.OrderByDescending(x => x.Line_Id).FirstOrDefault()?.Line_Id ?? 0;

                    // A package with no component lines gets 0 for both bounds, and the exception
                    // rolls back the entire invoice.
                    if (package.Min_Line == 0 || package.Max_Line == 0)
                    {
                        throw new Exception($"Package {package.Package_Id} has no component lines saved. Min_Line={package.Min_Line}, Max_Line={package.Max_Line}");
                    }

                    package.AddSqlInsertParameters(command);
                    ExecuteCommandRecord(command);

                    if (package.AuditItem != null)
                    {
                        package.AuditItem.Audit_Id = NextTableId(RmTableTypes.Audit, command);
                        package.AuditItem.Source_Id = docketId;
                        package.AuditItem.Tran_Type = "SA";
                        package.AuditItem.AddSqlInsertParameters(command);
                        ExecuteCommandRecord(command);
                    }
                }

                cancellationToken.ThrowIfCancellationRequested();

                // The email audit row is optional and is stamped with the docket id, customer,
                // current time and type "IV".
                if (invoice.AuditEmailTransaction != null)
                {
                    invoice.AuditEmailTransaction.Audit_Email_Id = NextTableId(RmTableTypes.AuditEmailTransactions, command);
                    invoice.AuditEmailTransaction.Transaction_Id = docketId;
                    invoice.AuditEmailTransaction.Contact_Id = customerId;
                    invoice.AuditEmailTransaction.Date_Created = DateTime.Now;
                    invoice.AuditEmailTransaction.Transaction_Type = "IV";
                    invoice.AuditEmailTransaction.AddSqlInsertParameters(command, sysVersion);
                    ExecuteCommandRecord(command);
                }

                // Commit happens only after every insert succeeded; the result fields are set only
                // after commit returns.
                tx.Commit();
                result.Success = true;
                result.DocketId = docketId;
                result.Message = "Invoice saved successfully";
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error saving invoice");
                try
                {
                    // Rollback runs only when the transaction was started; errors from it are
                    // ignored so the original error message is the one reported.
                    tx?.Rollback();
                }
                catch
                {
                }

                result.Success = false;
                result.Message = $"Error saving invoice: {ex.Message}";
            }

            return result;
        }
    }

    /// <summary>
    /// Saves a list of docket lines under one docket, writing for each line its row, optional
    /// description, serial numbers, audit row and stock adjustment, and promotion activity for
    /// top-level lines. Everything goes through the caller's transactional command.
    /// </summary>
    private static void SaveDocketLines(List<DocketLine> lines, int docketId, int customerId, string sysVersion, OleDbCommand command, CancellationToken cancellationToken, bool isPackageComponent = false, string transactionType = "IV", DateTime? transactionDate = default, Dictionary<double, PromotionItemInfo>? promotionItems = null, List<TaxCode>? taxCodes = null)
    {
        foreach (var line in lines)
        {
            // Checked per line, so cancellation stops a long list between lines and the caller's
            // catch rolls back.
            cancellationToken.ThrowIfCancellationRequested();

            line.Line_Id = NextTableId(RmTableTypes.DocketLine, command);
            line.Docket_Id = docketId;
            line.Customer_Id = customerId;

            line.AddSqlInsertParameters(command);
            ExecuteCommandRecord(command);

            if (line.DocketDesc != null && !string.IsNullOrWhiteSpace(line.DocketDesc.Description))
            {
                // The description row shares the line's Line_Id rather than taking an id of its
                // own.
                line.DocketDesc.Line_Id = line.Line_Id;
                line.DocketDesc.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);
            }

            if (line.SerialNumbers != null && line.SerialNumbers.Count > 0)
            {
                // Serial numbers are committed only for positive stock ids after converting the
                // double Stock_Id to an int; the caller's connection and transaction are passed so
                // the serial updates commit or roll back with the docket.
                var stockId = Convert.ToInt32(line.Stock_Id);
                if (stockId > 0)
                {
                    StockDbHelper.CommitSerialNumbersForTransaction(conn: command.Connection, transaction: command.Transaction, stockId: stockId,
                        transactionType: transactionType, commitTransactionId: docketId, commitTransactionLineId: line.Line_Id,
                        serialNumbersToCommit: line.SerialNumbers, cancellationToken: cancellationToken);
                }
            }

            if (line.AuditItem != null)
            {
                line.AuditItem.Audit_Id = NextTableId(RmTableTypes.Audit, command);
                line.AuditItem.Source_Id = docketId;
                // Audit type is "PS" for package components and "SA" for standalone lines.
                line.AuditItem.Tran_Type = isPackageComponent ? "PS" : "SA";
                line.AuditItem.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);

                // Freight and static lines get an audit row but no stock adjustment.
                if (!line.IsFreight && !line.IsStatic)
                {
                    var stockAdjSql = line.AuditItem.SqlStockAdjustment();
                    if (!string.IsNullOrWhiteSpace(stockAdjSql))
                    {
                        // Parameters are cleared because the adjustment SQL comes as complete
                        // text, while the command still holds the audit insert's parameters.
                        command.Parameters.Clear();
                        command.CommandText = stockAdjSql;
                        command.Prepare();
                        // An adjustment that affects no rows throws and rolls back the docket.
                        ExecuteCommandRecord(command);
                    }
                }
            }

            // Save promotion activity if line is a promotion
            if (line.IsPromotion && !isPackageComponent && promotionItems != null)
            {
                // Lookup is by the line's Stock_Id; a promotion line whose stock was not found in
                // Promotion_Items is logged and saved without activity rather than failing the
                // save.
                if (promotionItems.TryGetValue(line.Stock_Id, out var promoInfo))
                {
                    Logger.Log($"Saving promotion activity for Stock_Id {line.Stock_Id}, Line_Id {line.Line_Id}, Items_Id {promoInfo.ItemsId}");
                    // transactionDate falls back to the current time when the caller passes none.
                    SavePromotionActivity(line, docketId, transactionType, transactionDate ?? DateTime.Now, promoInfo, taxCodes, command);
                }
                else
                {
                    Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: not found in promotionItems dictionary (available: {string.Join(",", promotionItems.Keys)})");
                }
            }
            else if (line.IsPromotion && !isPackageComponent && promotionItems == null)
            {
                Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: promotionItems dictionary is null");
            }
        }
    }

    /// <summary>
    /// Writes one Promotion_Activity row for a docket line, deriving the RRP gross profit. The tax
    /// code is matched case-insensitively on the line's Sales_Tax; when none matches, the RRP stays
    /// as given and the tax-inclusive cost is used.
    /// </summary>
    private static void SavePromotionActivity(DocketLine line, int docketId, string transactionType, DateTime transactionDate, PromotionItemInfo promoInfo, List<TaxCode>? taxCodes, OleDbCommand command)
    {
        var taxCode = taxCodes?.FirstOrDefault(t => t.Code.Equals(line.Sales_Tax, StringComparison.OrdinalIgnoreCase));
        // Only a matched tax code with Tax_Type 0 switches the margin to the tax-exclusive cost.
        var useCostInc = taxCode == null || taxCode.Tax_Type != 0;

        decimal rrpEx = line.Rrp;
        if (taxCode != null && taxCode.Percentage > 0)
        {
            // The RRP is converted with TaxCode.GetPriceEx only for codes with a positive
            // percentage; otherwise it is used as is.
            rrpEx = taxCode.GetPriceEx(line.Rrp);
        }

        // For example, with an ex-tax RRP of 100, a Tax_Type of 0 and a Cost_Ex of 60, Rrp_Gp is
        // 40.
        decimal rrpGp = useCostInc
            ? rrpEx - line.Cost_Inc
            : rrpEx - line.Cost_Ex;

        var promotionActivity = new PromotionActivity
        {
            Activity_Id = NextTableId(RmTableTypes.PromotionActivity, command),
            Promotions_Items_Id = promoInfo.ItemsId,
            Stock_Id = line.Stock_Id,
            Type = transactionType,
            Type_Id = docketId,
            TypeLine_Id = line.Line_Id,
            Activity_Date = transactionDate,
            Movement = line.Quantity,
            Sell_Inc = line.Sell_Inc,
            Sell_Inc_Gp = line.Gp,
            Rrp = line.Rrp,
            Rrp_Gp = rrpGp,
            Price_Type = promoInfo.PriceType
        };

        promotionActivity.AddSqlInsertParameters(command);
        ExecuteCommandRecord(command);
    }

    /// <summary>
    /// Saves a sales order or quote in one transaction: the header, delivery address, line tree
    /// (components nested under their package lines), serial numbers, audit rows and stock
    /// adjustments except for quotes, promotion activity and the email audit.
    /// </summary>
    public static SaveSalesOrderResult SaveSalesOrder(string shopfrontId, SalesOrder salesOrder, bool calculatePrices = true, CancellationToken cancellationToken = default)
    {
        var result = new SaveSalesOrderResult { Success = false };

        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        OleDbTransaction? tx = null;

        using (var conn = new OleDbConnection(GetConnectionString(mdbPath, password)))
        using (var command = new OleDbCommand())
        {
            command.CommandTimeout = 60;
            try
            {
                conn.Open();

                var sysVersion = GetSystemVersion(conn);

                // As in SaveInvoice, an order dated before the newest existing one is moved to
                // now, with its original date noted in the comments.
                var latestSalesOrderDate = GetLatestSalesOrderDate(conn);
                if (latestSalesOrderDate.HasValue && salesOrder.SalesOrder_Date < latestSalesOrderDate.Value)
                {
                    var originalDate = salesOrder.SalesOrder_Date;
                    salesOrder.SalesOrder_Date = DateTime.Now;
                    salesOrder.Comments = AppendTransactionRaisedComment(salesOrder.Comments, originalDate);
                }

                var taxCodes = GetTaxCodes(conn);
                var defaultSellTax = GetDefaultSellTax(conn);
                var defaultCostTax = GetDefaultCostTax(conn);

                // Unlike invoices, no staff commission or bonuses are loaded; the helper processes
                // the order with tax data only.
                if (calculatePrices)
                {
                    var calcHelper = new TransactionCalculationHelper(taxCodes, defaultSellTax, defaultCostTax);
                    calcHelper.ProcessSalesOrderCalculations(salesOrder);
                }

                // Get promotion items for promotional lines
                var promotionStockIds = GetPromotionStockIdsFromSalesOrderLines(salesOrder.LineItems);
                var promotionItems = GetPromotionItems(conn, promotionStockIds);

                tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                command.Connection = conn;
                command.Transaction = tx;

                var customerId = salesOrder.Customer_Id;
                var soId = NextTableId(RmTableTypes.SalesOrder, command);
                salesOrder.SalesOrder_Id = soId;

                // A status of 0 is replaced: it stays 0 when the transaction code is "SO" in any
                // case, and becomes 3 otherwise, including a null code. Any non-zero status is
                // kept.
                if (salesOrder.Status == 0)
                {
                    salesOrder.Status = salesOrder.Transaction?.ToUpperInvariant() == "SO" ? 0 : 3;
                }

                salesOrder.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);

                cancellationToken.ThrowIfCancellationRequested();

                if (salesOrder.DeliveryAddress != null && salesOrder.DeliveryAddress.IsValid())
                {
                    salesOrder.DeliveryAddress.Line_Id = NextTableId(RmTableTypes.SalesOrderAddress, command);
                    salesOrder.DeliveryAddress.SalesOrder_Id = soId;
                    salesOrder.DeliveryAddress.AddSqlInsertParameters(command, sysVersion);
                    ExecuteCommandRecord(command);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Top-level lines are saved with parent line id 0; a null transaction code is
                // treated as "SO" for line processing.
                SaveSalesOrderLines(salesOrder.LineItems, soId, 0, salesOrder.Transaction ?? "SO", salesOrder.SalesOrder_Date, sysVersion, command, cancellationToken, false, promotionItems, taxCodes);

                if (salesOrder.AuditEmailTransaction != null)
                {
                    salesOrder.AuditEmailTransaction.Audit_Email_Id = NextTableId(RmTableTypes.AuditEmailTransactions, command);
                    salesOrder.AuditEmailTransaction.Transaction_Id = soId;
                    salesOrder.AuditEmailTransaction.Contact_Id = customerId;
                    salesOrder.AuditEmailTransaction.Date_Created = DateTime.Now;
                    // Unlike the line save, the email audit copies Transaction as is, so it can be
                    // null here.
                    salesOrder.AuditEmailTransaction.Transaction_Type = salesOrder.Transaction;
                    salesOrder.AuditEmailTransaction.AddSqlInsertParameters(command, sysVersion);
                    ExecuteCommandRecord(command);
                }

                tx.Commit();
                result.Success = true;
                result.SalesOrderId = soId;
                // The message says "Quote" only for an exact, case-sensitive "QU"; other codes
                // report "Sales Order".
                result.Message = $"{(salesOrder.Transaction == "QU" ? "Quote" : "Sales Order")} saved successfully";
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error saving sales order");
                try
                {
                    tx?.Rollback();
                }
                catch
                {
                }

                result.Success = false;
                result.Message = $"Error saving sales order: {ex.Message}";
            }

            return result;
        }
    }

    /// <summary>
    /// Walks the line tree depth first, yielding the stock id of every promotion line that is not
    /// itself a package, at any depth. Evaluation is lazy, so the walk happens when
    /// GetPromotionItems enumerates it.
    /// </summary>
    private static IEnumerable<double> GetPromotionStockIdsFromSalesOrderLines(List<SalesOrderLine> lines)
    {
        foreach (var line in lines)
        {
            if (line.IsPromotion && !line.Package)
            {
                yield return line.Stock_Id;
            }
            foreach (var compLine in GetPromotionStockIdsFromSalesOrderLines(line.ComponentLines))
            {
                yield return compLine;
            }
        }
    }

    /// <summary>
    /// Saves sales order lines recursively: each line is inserted with its parent's Line_Id (0 at
    /// the top level) before its component lines, so children can point at it.
    /// </summary>
    private static void SaveSalesOrderLines(List<SalesOrderLine> lines, int soId, int parentLineId, string transactionType, DateTime transactionDate, string sysVersion, OleDbCommand command, CancellationToken cancellationToken, bool isPackageComponent = false, Dictionary<double, PromotionItemInfo>? promotionItems = null, List<TaxCode>? taxCodes = null)
    {
        foreach (var line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Parent id is set before the insert parameters are built so the row records its place
            // in the tree.
            line.ParentLine_Id = parentLineId;
            line.Line_Id = NextTableId(RmTableTypes.SalesOrderLine, command);
            line.SalesOrder_Id = soId;

            line.AddSqlInsertParameters(command);
            ExecuteCommandRecord(command);

            if (line.NewDescription != null && !string.IsNullOrWhiteSpace(line.NewDescription.Description))
            {
                line.NewDescription.Line_Id = line.Line_Id;
                line.NewDescription.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);
            }

            // Quotes ("QU", any case) do not commit serial numbers; all other transaction types
            // do, for positive stock ids.
            if (!string.Equals(transactionType, "QU", StringComparison.OrdinalIgnoreCase) 
                && line.SerialNumbers != null && line.SerialNumbers.Count > 0)
            {
                var stockId = Convert.ToInt32(line.Stock_Id);
                if (stockId > 0)
                {
                    StockDbHelper.CommitSerialNumbersForTransaction(
                        conn: command.Connection,
                        transaction: command.Transaction,
                        stockId: stockId,
                        transactionType: transactionType,
                        commitTransactionId: soId,
                        commitTransactionLineId: line.Line_Id,
                        serialNumbersToCommit: line.SerialNumbers,
                        cancellationToken: cancellationToken);
                }
            }

            if (line.AuditItem != null)
            {
                line.AuditItem.Audit_Id = NextTableId(RmTableTypes.Audit, command);
                line.AuditItem.Source_Id = soId;
                // Sales order audit rows always use type "TS", for packages and their components
                // alike.
                line.AuditItem.Tran_Type = "TS";
                line.AuditItem.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);

                // Component lines are saved after the parent's audit row and before the parent's
                // stock adjustment; they get no promotion dictionary, so only top-level lines
                // record activity.
                if (line.Package && line.ComponentLines.Count > 0)
                {
                    SaveSalesOrderLines(line.ComponentLines, soId, line.Line_Id, transactionType, transactionDate, sysVersion, command, cancellationToken, true, null, taxCodes);
                }

                if (!line.IsFreight && !line.IsStatic)
                {
                    // Quotes never adjust stock. Other types use the adjustment SQL for sales
                    // orders, which is told whether the line is a package.
                    if (!string.Equals(transactionType, "QU", StringComparison.OrdinalIgnoreCase))
                    {
                        var stockAdjSql = line.AuditItem.SqlStockAdjustmentOnSalesOrder(line.Package);
                        if (!string.IsNullOrWhiteSpace(stockAdjSql))
                        {
                            command.Parameters.Clear();
                            command.CommandText = stockAdjSql;
                            command.Prepare();
                            ExecuteCommandRecord(command);
                        }
                    }
                }
            }
            else if (line.Package && line.ComponentLines.Count > 0)
            {
                SaveSalesOrderLines(line.ComponentLines, soId, line.Line_Id, transactionType, transactionDate, sysVersion, command, cancellationToken, true, null, taxCodes);
            }

            // Save promotion activity if line is a promotion
            if (line.IsPromotion && !isPackageComponent && promotionItems != null)
            {
                if (promotionItems.TryGetValue(line.Stock_Id, out var promoInfo))
                {
                    Logger.Log($"Saving promotion activity for Stock_Id {line.Stock_Id}, Line_Id {line.Line_Id}, Items_Id {promoInfo.ItemsId}, Type {transactionType}");
                    SaveSalesOrderPromotionActivity(line, soId, transactionType, transactionDate, promoInfo, taxCodes, command);
                }
                else
                {
                    Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: not found in promotionItems dictionary (available: {string.Join(",", promotionItems.Keys)})");
                }
            }
            else if (line.IsPromotion && !isPackageComponent && promotionItems == null)
            {
                Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: promotionItems dictionary is null");
            }
        }
    }

    /// <summary>
    /// Writes a Promotion_Activity row for a sales order line, computing the RRP gross profit the
    /// same way as the docket version: tax-exclusive RRP from GetPriceEx for positive-percentage
    /// codes, minus Cost_Ex only when the matched code has Tax_Type 0, otherwise minus Cost_Inc.
    /// </summary>
    private static void SaveSalesOrderPromotionActivity(SalesOrderLine line, int soId, string transactionType, DateTime transactionDate, PromotionItemInfo promoInfo, List<TaxCode>? taxCodes, OleDbCommand command)
    {
        var taxCode = taxCodes?.FirstOrDefault(t => t.Code.Equals(line.Sales_Tax, StringComparison.OrdinalIgnoreCase));
        var useCostInc = taxCode == null || taxCode.Tax_Type != 0;

        decimal rrpEx = line.Rrp;
        if (taxCode != null && taxCode.Percentage > 0)
        {
            rrpEx = taxCode.GetPriceEx(line.Rrp);
        }

        decimal rrpGp = useCostInc
            ? rrpEx - line.Cost_Inc
            : rrpEx - line.Cost_Ex;

        // Type carries the order's transaction code, and Type_Id and TypeLine_Id tie the activity
        // to the order and line ids assigned earlier in this transaction.
        var promotionActivity = new PromotionActivity
        {
            Activity_Id = NextTableId(RmTableTypes.PromotionActivity, command),
            Promotions_Items_Id = promoInfo.ItemsId,
            Stock_Id = line.Stock_Id,
            Type = transactionType,
            Type_Id = soId,
            TypeLine_Id = line.Line_Id,
            Activity_Date = transactionDate,
            Movement = line.Quantity,
            Sell_Inc = line.Sell_Inc,
            Sell_Inc_Gp = line.Gp,
            Rrp = line.Rrp,
            Rrp_Gp = rrpGp,
            Price_Type = promoInfo.PriceType
        };

        promotionActivity.AddSqlInsertParameters(command);
        ExecuteCommandRecord(command);
    }

    /// <summary>
    /// Saves a layby in one transaction: the header, standalone lines, packages with their
    /// descriptions, audits and component lines, then the delivery address and the email audit.
    /// Price calculation is off unless requested.
    /// </summary>
    public static SaveLaybyResult SaveLayby(string shopfrontId, Layby layby, bool calculatePrices = false, CancellationToken cancellationToken = default)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);
        // The connection string is built before the file check; both this and the missing-file
        // exception surface to the caller.
        var connStr = GetConnectionString(mdbPath, password);

        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database file not found: {mdbPath}");
        }

        var result = new SaveLaybyResult();
        OleDbTransaction? tx = null;

        using (var conn = new OleDbConnection(connStr))
        {
            // Opening happens outside the try, so a failure to open throws to the caller instead
            // of producing a failed result.
            conn.Open();

            try
            {
                var sysVersion = GetSystemVersion(conn);

                var latestLaybyDate = GetLatestLaybyDate(conn);
                // Backdated laybys are moved to the current time with the original date noted in
                // the comments, as for the other transaction types.
                if (latestLaybyDate.HasValue && layby.Layby_Date < latestLaybyDate.Value)
                {
                    var originalDate = layby.Layby_Date;
                    layby.Layby_Date = DateTime.Now;
                    layby.Comments = AppendTransactionRaisedComment(layby.Comments, originalDate);
                }

                var taxCodes = GetTaxCodes(conn);

                if (calculatePrices)
                {
                    // Laybys use the fixed "GST" code for both default taxes rather than the
                    // defaults read from the Stock table.
                    var calcHelper = new TransactionCalculationHelper(taxCodes, "GST", "GST");
                    calcHelper.ProcessLaybyCalculations(layby);
                }

                // Get promotion items for promotional lines
                var promotionStockIds = GetPromotionStockIdsFromLayby(layby);
                var promotionItems = GetPromotionItems(conn, promotionStockIds);

                tx = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                // CreateCommand binds the command to this connection, so only the transaction has
                // to be attached.
                using (OleDbCommand command = conn.CreateCommand())
                {
                    command.Transaction = tx;
                    command.CommandType = CommandType.Text;

                    var laybyId = NextTableId(RmTableTypes.Layby, command);
                    var customerId = layby.Customer_Id;

                    layby.Layby_Id = laybyId;
                    layby.AddSqlInsertParameters(command);
                    ExecuteCommandRecord(command);

                    cancellationToken.ThrowIfCancellationRequested();

                    // Standalone lines (Package_Id 0) carry the promotion dictionary; package
                    // components below get none.
                    SaveLaybyLines(layby.LaybyLines.Where(l => l.Package_Id == 0).ToList(), laybyId, customerId, layby.Layby_Date, sysVersion, command, cancellationToken, false, promotionItems, taxCodes);

                    foreach (var package in layby.PackageLines)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        package.Layby_Id = laybyId;
                        package.Customer_Id = customerId;
                        package.Line_Id = NextTableId(RmTableTypes.LaybyPackages, command);

                        // The package row is written before its lines, so its range is predicted:
                        // the next LaybyLine id becomes Min_Line and the following SaveLaybyLines
                        // call hands out ids one by one from there. With a highest line id of 40
                        // and 3 component lines, Min_Line is 41 and Max_Line 43.
                        var minLine = NextTableId(RmTableTypes.LaybyLine, command);
                        package.Min_Line = minLine;
                        package.Max_Line = minLine + package.LaybyLines.Count - 1;

                        package.AddSqlInsertParameters(command);
                        ExecuteCommandRecord(command);

                        if (package.LaybyDesc != null && !string.IsNullOrWhiteSpace(package.LaybyDesc.Description))
                        {
                            package.LaybyDesc.Line_Id = package.Line_Id;
                            package.LaybyDesc.AddSqlInsertParameters(command);
                            ExecuteCommandRecord(command);
                        }

                        if (package.AuditItem != null)
                        {
                            package.AuditItem.Audit_Id = NextTableId(RmTableTypes.Audit, command);
                            package.AuditItem.Source_Id = laybyId;
                            package.AuditItem.Tran_Type = "TL";
                            package.AuditItem.AddSqlInsertParameters(command);
                            ExecuteCommandRecord(command);
                        }

                        SaveLaybyLines(package.LaybyLines, laybyId, customerId, layby.Layby_Date, sysVersion, command, cancellationToken, true, null, taxCodes);
                    }

                    // The address is written after all lines and packages, and unlike the docket
                    // address it gets no customer id here.
                    if (layby.DeliveryAddress != null && layby.DeliveryAddress.IsValid())
                    {
                        layby.DeliveryAddress.Line_Id = NextTableId(RmTableTypes.LaybyAddress, command);
                        layby.DeliveryAddress.Layby_Id = laybyId;
                        layby.DeliveryAddress.AddSqlInsertParameters(command, sysVersion);
                        ExecuteCommandRecord(command);
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    if (layby.AuditEmailTransaction != null)
                    {
                        layby.AuditEmailTransaction.Audit_Email_Id = NextTableId(RmTableTypes.AuditEmailTransactions, command);
                        layby.AuditEmailTransaction.Transaction_Id = laybyId;
                        layby.AuditEmailTransaction.Contact_Id = customerId;
                        layby.AuditEmailTransaction.Date_Created = DateTime.Now;
                        // The email audit is always typed "LB" for laybys.
                        layby.AuditEmailTransaction.Transaction_Type = "LB";
                        layby.AuditEmailTransaction.AddSqlInsertParameters(command, sysVersion);
                        ExecuteCommandRecord(command);
                    }

                    tx.Commit();
                    result.Success = true;
                    result.LaybyId = laybyId;
                    result.Message = "Layby saved successfully";
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Error saving layby");
                try
                {
                    tx?.Rollback();
                }
                catch
                {
                }

                result.Success = false;
                result.Message = $"Error saving layby: {ex.Message}";
            }

            return result;
        }
    }

    /// <summary>
    /// Yields promotion stock ids only from standalone layby lines; package component lines are
    /// never included.
    /// </summary>
    private static IEnumerable<double> GetPromotionStockIdsFromLayby(Layby layby)
    {
        foreach (var line in layby.LaybyLines.Where(l => l.Package_Id == 0))
        {
            if (line.IsPromotion)
            {
                yield return line.Stock_Id;
            }
        }
    }

    /// <summary>
    /// Saves a list of layby lines with the same per-line sequence as SaveDocketLines: row,
    /// description, serial numbers typed "LB", audit "TL", stock adjustment unless freight or
    /// static, then promotion activity for top-level lines.
    /// </summary>
    private static void SaveLaybyLines(List<LaybyLine> lines, int laybyId, int customerId, DateTime transactionDate, string sysVersion, OleDbCommand command, CancellationToken cancellationToken, bool isPackageComponent = false, Dictionary<double, PromotionItemInfo>? promotionItems = null, List<TaxCode>? taxCodes = null)
    {
        foreach (var line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();

            line.Line_Id = NextTableId(RmTableTypes.LaybyLine, command);
            line.Layby_Id = laybyId;
            line.Customer_Id = customerId;

            line.AddSqlInsertParameters(command);
            ExecuteCommandRecord(command);

            if (line.LaybyDesc != null && !string.IsNullOrWhiteSpace(line.LaybyDesc.Description))
            {
                line.LaybyDesc.Line_Id = line.Line_Id;
                line.LaybyDesc.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);
            }

            if (line.SerialNumbers != null && line.SerialNumbers.Count > 0)
            {
                // Serial commits are limited to positive stock ids after converting the double
                // Stock_Id to an int, and run inside the layby's transaction.
                var stockId = Convert.ToInt32(line.Stock_Id);
                if (stockId > 0)
                {
                    StockDbHelper.CommitSerialNumbersForTransaction(
                        conn: command.Connection,
                        transaction: command.Transaction,
                        stockId: stockId,
                        transactionType: "LB", // Layby
                        commitTransactionId: laybyId,
                        commitTransactionLineId: line.Line_Id,
                        serialNumbersToCommit: line.SerialNumbers,
                        cancellationToken: cancellationToken);
                }
            }

            if (line.AuditItem != null)
            {
                line.AuditItem.Audit_Id = NextTableId(RmTableTypes.Audit, command);
                line.AuditItem.Source_Id = laybyId;
                // Standalone and component lines both get audit type "TL"; isPackageComponent only
                // affects promotion activity here.
                line.AuditItem.Tran_Type = "TL";
                line.AuditItem.AddSqlInsertParameters(command);
                ExecuteCommandRecord(command);

                if (!line.IsFreight && !line.IsStatic)
                {
                    var stockAdjSql = line.AuditItem.SqlStockAdjustment();
                    if (!string.IsNullOrWhiteSpace(stockAdjSql))
                    {
                        // The adjustment SQL replaces the audit insert on the shared command, so
                        // the leftover parameters are cleared first.
                        command.Parameters.Clear();
                        command.CommandText = stockAdjSql;
                        command.Prepare();
                        ExecuteCommandRecord(command);
                    }
                }
            }

            // Save promotion activity if line is a promotion
            if (line.IsPromotion && !isPackageComponent && promotionItems != null)
            {
                if (promotionItems.TryGetValue(line.Stock_Id, out var promoInfo))
                {
                    Logger.Log($"Saving promotion activity for Stock_Id {line.Stock_Id}, Line_Id {line.Line_Id}, Items_Id {promoInfo.ItemsId}, Type LB");
                    SaveLaybyPromotionActivity(line, laybyId, transactionDate, promoInfo, taxCodes, command);
                }
                else
                {
                    Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: not found in promotionItems dictionary (available: {string.Join(",", promotionItems.Keys)})");
                }
            }
            else if (line.IsPromotion && !isPackageComponent && promotionItems == null)
            {
                Logger.LogWarning($"Promotion activity skipped for Stock_Id {line.Stock_Id}: promotionItems dictionary is null");
            }
        }
    }

    /// <summary>
    /// Writes a Promotion_Activity row for a layby line. Unlike the docket and sales order
    /// versions, the RRP is made tax-exclusive by the line's own Print_Ex to Print_Inc ratio
    /// instead of the tax code's percentage.
    /// </summary>
    private static void SaveLaybyPromotionActivity(LaybyLine line, int laybyId, DateTime transactionDate, PromotionItemInfo promoInfo, List<TaxCode>? taxCodes, OleDbCommand command)
    {
        var taxCode = taxCodes?.FirstOrDefault(t => t.Code.Equals(line.Sales_Tax, StringComparison.OrdinalIgnoreCase));
        var useCostInc = taxCode == null || taxCode.Tax_Type != 0;

        decimal rrp;
        // Both print prices must be non-zero; this also avoids dividing by zero, and otherwise the
        // RRP is used unchanged.
        if (line.Print_Inc != 0 && line.Print_Ex != 0)
        {
            // For example, Print_Inc 110 and Print_Ex 100 give a ratio of about 0.909, turning an
            // RRP of 55 into 50.
            var exRate = line.Print_Ex / line.Print_Inc;
            rrp = line.Rrp * exRate;
        }
        else
        {
            rrp = line.Rrp;
        }

        // The tax code still decides the cost: Cost_Ex only for a matched code with Tax_Type 0,
        // otherwise Cost_Inc. For instance 50 minus a Cost_Inc of 30 gives an Rrp_Gp of 20.
        decimal adjustedCost = useCostInc ? line.Cost_Inc : line.Cost_Ex;
        decimal rrpGp = rrp - adjustedCost;

        // Type is fixed to "LB"; the stored Rrp is the unscaled line value, and only Rrp_Gp uses
        // the scaled figure.
        var promotionActivity = new PromotionActivity
        {
            Activity_Id = NextTableId(RmTableTypes.PromotionActivity, command),
            Promotions_Items_Id = promoInfo.ItemsId,
            Stock_Id = line.Stock_Id,
            Type = "LB",
            Type_Id = laybyId,
            TypeLine_Id = line.Line_Id,
            Activity_Date = transactionDate,
            Movement = line.Quantity,
            Sell_Inc = line.Sell_Inc,
            Sell_Inc_Gp = line.Gp,
            Rrp = line.Rrp,
            Rrp_Gp = rrpGp,
            Price_Type = promoInfo.PriceType
        };

        promotionActivity.AddSqlInsertParameters(command);
        ExecuteCommandRecord(command);
    }
}
