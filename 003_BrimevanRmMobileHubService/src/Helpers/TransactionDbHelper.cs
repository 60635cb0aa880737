/*
 * Reads a customer's transaction history from a shopfront's Access database, either one keyset
 * page of a single type or every type at once. Both public entry points go through Run. Run finds
 * the database path and password in AppConfig, opens the connection through
 * OleDbConnectionManager, and logs failures other than a busy database or cancellation before
 * rethrowing them. Each per-type reader fills an SQL template through Query, which adds an
 * optional TOP and cursor condition, binds parameters by position and maps rows with the
 * null-tolerant Int/Num/Text/Date readers. Invoices, laybys and sales orders then take their owing
 * amounts from GetPaidByDocument, a second unpaged query that sums payment dockets by original_id.
 */
using System.Data.Common;
using System.Data.OleDb;
using Brimevan.Rm.MobileHub.Service.Db.Entities;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// A customer's transaction history from the shopfront's recent.mdb, newest first. Which rows each
/// type reads:
/// purchase = DocketLine rows of the customer's sales and invoices (Docket 'SA'/'IV');
/// credit = Payments rows taken on account ('Account', the tender an invoice is saved with);
/// invoice = Docket 'IV', owing = total less its payments ('IP' total) and discounts ('ID' Discount);
/// ivpay = Docket 'IP'/'ID', linked to the invoice by original_id;
/// layby = Layby rows, owing = total less its payments; lbpay = Payments of Docket 'LP' rows;
/// cso = SpecialOrder rows; soquote = SalesOrder rows ('SO' and 'QU'); sopay = Payments of Docket
/// 'SP' rows. Layby and sales order payments link to their layby/sales order by original_id, as
/// invoice payments do.
/// Paging is by keyset on the type's row id: a page holds the pageSize rows below lastId (all rows
/// when lastId is null); NextCursor is the last row's id while more rows remain, else null.
/// </summary>
public static class TransactionDbHelper
{
    /// <summary>
    /// Docket transaction codes of dockets that pay or discount another document. The IN lists and
    /// the 'ID' branch in GetPaidByDocument depend on these exact values.
    /// </summary>
    private const string InvoicePayment = "IP";
    private const string InvoiceDiscount = "ID";
    private const string LaybyPayment = "LP";
    private const string SalesOrderPayment = "SP";
    /// <summary>
    /// Payments.paymenttype value that selects credit rows. It is bound as a query parameter, not
    /// matched in C#.
    /// </summary>
    private const string AccountPaymentType = "Account";

    /// <summary>
    /// The shopfront is found by exact id. An unknown id or a blank folder path throws before any
    /// file or database access.
    /// </summary>
    private static string GetDbPath(string shopfrontId)
    {
        // FirstOrDefault takes the first match, so if two shopfronts share an id, the first
        // configured one is used.
        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        if (shopfront == null || string.IsNullOrWhiteSpace(shopfront.FolderPath))
        {
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");
        }
        return Path.Combine(shopfront.FolderPath, "recent.mdb");
    }

    /// <summary>
    /// Null when the shopfront has no password or is not found; the value goes to
    /// OleDbConnectionManager unchanged.
    /// </summary>
    private static string? GetDbPassword(string shopfrontId)
    {
        return AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.DatabasePassword;
    }

    /// <summary>
    /// One page of one transaction type (lower case, as TransactionTypes); only that type's list
    /// is set in the result.
    /// </summary>
    public static (TransactionData Data, bool HasMore, int? NextCursor) GetCustomerTransactionsPaginated(
        string shopfrontId, int customerId, string transactionType, int pageSize, int? lastId,
        CancellationToken cancellationToken = default)
    {
        // One row more than the page tells whether another page follows.
        int take = pageSize + 1;
        // Each switch arm assigns its list to the result property before Page trims that same list
        // in place, so the returned data holds the trimmed page. For example, with pageSize 20,
        // take is 21; if 21 rows come back, the 21st is removed and the 20th row's id becomes
        // NextCursor.
        var data = new TransactionData();
        // An unknown type throws inside Run's delegate. That happens after the database file has
        // been checked and opened, so Run's general catch logs the ArgumentException before
        // rethrowing it.
        return Run(shopfrontId, "GetCustomerTransactionsPaginated", cancellationToken, conn => transactionType switch
        {
            TransactionTypes.Purchase => Page(data, data.Purchases = GetPurchases(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.Credit => Page(data, data.Credit = GetCredit(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.Invoice => Page(data, data.Invoices = GetInvoices(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.InvoicePayment => Page(data, data.IvPay = GetInvoicePayments(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.Layby => Page(data, data.Laybys = GetLaybys(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.LaybyPayment => Page(data, data.LbPay = GetLaybyPayments(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.SpecialOrder => Page(data, data.Cso = GetSpecialOrders(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.SalesOrderQuote => Page(data, data.SoQuote = GetSalesOrders(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            TransactionTypes.SalesOrderPayment => Page(data, data.SoPay = GetSalesOrderPayments(conn, customerId, take, lastId, cancellationToken), pageSize, x => x.Id),
            _ => throw new ArgumentException($"Invalid transaction type: {transactionType}", nameof(transactionType))
        });
    }

    /// <summary>
    /// Every transaction of every type for the customer, unpaged.
    /// </summary>
    public static TransactionData GetCustomerTransactionsAll(string shopfrontId, int customerId, CancellationToken cancellationToken = default)
    {
        // All nine readers run one after another on the same connection. With take and lastId null
        // there is no TOP and no cursor condition, so every list is complete, and each of the
        // three owing lookups still runs once.
        return Run(shopfrontId, "GetCustomerTransactionsAll", cancellationToken, conn => new TransactionData
        {
            Purchases = GetPurchases(conn, customerId, null, null, cancellationToken),
            Credit = GetCredit(conn, customerId, null, null, cancellationToken),
            Invoices = GetInvoices(conn, customerId, null, null, cancellationToken),
            IvPay = GetInvoicePayments(conn, customerId, null, null, cancellationToken),
            Laybys = GetLaybys(conn, customerId, null, null, cancellationToken),
            LbPay = GetLaybyPayments(conn, customerId, null, null, cancellationToken),
            Cso = GetSpecialOrders(conn, customerId, null, null, cancellationToken),
            SoQuote = GetSalesOrders(conn, customerId, null, null, cancellationToken),
            SoPay = GetSalesOrderPayments(conn, customerId, null, null, cancellationToken)
        });
    }

    private static T Run<T>(string shopfrontId, string operation, CancellationToken cancellationToken, Func<OleDbConnection, T> query)
    {
        var mdbPath = GetDbPath(shopfrontId);
        var password = GetDbPassword(shopfrontId);
        // The file check is outside the try, so a missing database surfaces as
        // FileNotFoundException without being logged here.
        if (!File.Exists(mdbPath))
        {
            throw new FileNotFoundException($"Database not found: {mdbPath}");
        }

        try
        {
            // The connection is disposed as soon as the delegate returns, so the delegate must
            // finish all its reads first. Query does this by filling lists rather than yielding
            // rows.
            using var managedConn = OleDbConnectionManager.OpenConnection(mdbPath, password, cancellationToken);
            return query(managedConn.Connection);
        }
        catch (DatabaseBusyException)
        {
            // A busy database and a cancellation are passed on unlogged; only other failures reach
            // the log.
            throw;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged with the operation name, then rethrown with a bare throw so the original
            // stack trace is kept.
            Logger.LogError(ex, $"Error during {operation}");
            throw;
        }
    }

    private static (TransactionData, bool, int?) Page<T>(TransactionData data, List<T> rows, int pageSize, Func<T, int> id)
    {
        // Rows were fetched with take = pageSize + 1. For example, with pageSize 20, 21 rows mean
        // another page exists and index 20 is removed; 15 rows leave the list untouched, with
        // HasMore false and NextCursor null.
        bool hasMore = rows.Count > pageSize;
        if (hasMore)
        {
            rows.RemoveRange(pageSize, rows.Count - pageSize);
        }
        // With pageSize 0, any row makes HasMore true but RemoveRange leaves no row to read an id
        // from, so NextCursor is null.
        return (data, hasMore, hasMore && rows.Count > 0 ? id(rows[rows.Count - 1]) : (int?)null);
    }

    /// <summary>
    /// Runs a customer query. In sql, {0} takes the optional TOP and {1} the optional cursor
    /// condition on keyColumn; parameters bind in order: customer id, args, cursor.
    /// </summary>
    private static List<T> Query<T>(OleDbConnection conn, string sql, string keyColumn, int customerId, int? take, int? lastId,
        CancellationToken cancellationToken, Func<DbDataReader, T> map, params string[] args)
    {
        // For example, take 21, lastId 500 and keyColumn "b.line_id" give "SELECT TOP 21 b.line_id
        // ..." and "... IN (?, ?) AND b.line_id < ? ORDER BY ...". For this to work, every
        // template must put {1} at the end of its WHERE clause. GetPaidByDocument passes an empty
        // keyColumn together with a null lastId, so that key never reaches the text.
        var text = string.Format(sql, take.HasValue ? $"TOP {take.Value} " : "", lastId.HasValue ? $" AND {keyColumn} < ?" : "");
        using var cmd = new OleDbCommand(text, conn);
        cmd.CommandTimeout = 60;
        // OLE DB placeholders bind by position, not name. The customer id must therefore come
        // first, then the args in the order of their ? marks, and the cursor last, matching {1}'s
        // place at the end of WHERE.
        cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId;
        foreach (var arg in args)
        {
            cmd.Parameters.Add("?", OleDbType.VarWChar).Value = arg;
        }
        if (lastId.HasValue)
        {
            cmd.Parameters.Add("?", OleDbType.Integer).Value = lastId.Value;
        }

        var rows = new List<T>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Cancellation is noticed only between rows after ExecuteReader has returned. The
            // OperationCanceledException leaves the partial list behind and is rethrown unlogged
            // by Run.
            cancellationToken.ThrowIfCancellationRequested();
            rows.Add(map(reader));
        }
        return rows;
    }

    private static List<PurchaseItem> GetPurchases(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        // The line's own description (DocketDesc) wins over the stock description.
        const string sql = @"
            SELECT {0}b.line_id, b.docket_id, a.docket_date, c.description, s.description, b.quantity, b.sell_ex, b.sell_inc, b.stock_id, s.goods_tax
            FROM ((Docket AS a INNER JOIN DocketLine AS b ON a.docket_id = b.docket_id)
                LEFT JOIN Stock AS s ON b.stock_id = s.stock_id)
                LEFT JOIN DocketDesc AS c ON b.line_id = c.line_id
            WHERE a.customer_id = ? AND a.[transaction] IN (?, ?){1}
            ORDER BY b.line_id DESC";
        // The cursor runs over DocketLine line_id, not docket_id, so one docket's lines may be
        // split across pages. A blank line description falls back to the stock description, and to
        // "" when both are null. A null docket date becomes DateTime's default. "SA" and "IV" fill
        // the IN (?, ?) list.
        return Query(conn, sql, "b.line_id", customerId, take, lastId, ct, r => new PurchaseItem
        {
            Id = Int(r, 0),
            DocketId = Int(r, 1),
            Date = Date(r, 2) ?? default,
            Product = (string.IsNullOrWhiteSpace(Text(r, 3)) ? Text(r, 4) : Text(r, 3)) ?? "",
            Qty = Num(r, 5),
            Price = Num(r, 6),
            PriceInc = Num(r, 7),
            StockId = Int(r, 8),
            GoodsTax = Text(r, 9)
        }, "SA", "IV");
    }

    private static List<CreditItem> GetCredit(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}p.payment_id, p.docket_date, p.docket_id, d.[transaction], p.amount
            FROM Payments AS p INNER JOIN Docket AS d ON p.docket_id = d.docket_id
            WHERE d.customer_id = ? AND p.paymenttype = ?{1}
            ORDER BY p.payment_id DESC";
        // Id and CreditId both take payment_id. Source is the docket the tender belongs to and
        // CreditType is that docket's transaction code. Because the filter is on the tender type
        // alone, an Account tender on any kind of docket is listed.
        return Query(conn, sql, "p.payment_id", customerId, take, lastId, ct, r => new CreditItem
        {
            Id = Int(r, 0),
            CreditId = Int(r, 0),
            Date = Date(r, 1) ?? default,
            Source = Int(r, 2),
            CreditType = Text(r, 3),
            Amount = Num(r, 4)
        }, AccountPaymentType);
    }

    private static List<InvoiceItem> GetInvoices(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}docket_id, docket_date, total_inc
            FROM Docket
            WHERE customer_id = ? AND [transaction] = ?{1}
            ORDER BY docket_id DESC";
        // One row per 'IV' docket, paged on docket_id. InvoiceNo repeats the docket id, and that
        // id is what payment dockets hold in original_id.
        var invoices = Query(conn, sql, "docket_id", customerId, take, lastId, ct, r => new InvoiceItem
        {
            Id = Int(r, 0),
            InvoiceNo = Int(r, 0),
            Date = Date(r, 1) ?? default,
            InvTotal = Num(r, 2)
        }, "IV");

        // Paid totals are read for all of the customer's 'IP' and 'ID' dockets, unpaged and
        // independent of which invoices are on this page. An invoice's owing amount therefore
        // counts payments that sit on other pages or outside the cursor range.
        var paid = GetPaidByDocument(conn, customerId, ct, InvoicePayment, InvoiceDiscount);
        foreach (var invoice in invoices)
        {
            // For example, InvTotal 100 with an 'IP' of total_inc 60 and an 'ID' with Discount 40
            // owes 0; with only the 60 payment it owes 40.
            invoice.AmountOwing = Owing(invoice.InvTotal, paid, invoice.InvoiceNo);
        }
        return invoices;
    }

    private static List<IvPayItem> GetInvoicePayments(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}docket_id, docket_date, original_id, [transaction], Discount, total_inc
            FROM Docket
            WHERE customer_id = ? AND [transaction] IN (?, ?){1}
            ORDER BY docket_id DESC";
        // Payments and discounts share this list. Each row carries both Discount and total_inc,
        // and Trn tells which one applies. InvoiceNo is original_id, and 0 when that is null.
        return Query(conn, sql, "docket_id", customerId, take, lastId, ct, r => new IvPayItem
        {
            Id = Int(r, 0),
            PaymentNo = Int(r, 0),
            Date = Date(r, 1) ?? default,
            InvoiceNo = Int(r, 2),
            Trn = Text(r, 3),
            Discount = Num(r, 4),
            AmountPaid = Num(r, 5)
        }, InvoicePayment, InvoiceDiscount);
    }

    private static List<LaybyItem> GetLaybys(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}layby_id, layby_date, total_inc
            FROM Layby
            WHERE customer_id = ?{1}
            ORDER BY layby_id DESC";
        // There is no transaction filter, so only the customer id is bound and args stays empty.
        var laybys = Query(conn, sql, "layby_id", customerId, take, lastId, ct, r => new LaybyItem
        {
            Id = Int(r, 0),
            LaybyNo = Int(r, 0),
            Date = Date(r, 1) ?? default,
            Total = Num(r, 2)
        });

        var paid = GetPaidByDocument(conn, customerId, ct, LaybyPayment);
        foreach (var layby in laybys)
        {
            layby.AmountOwing = Owing(layby.Total, paid, layby.LaybyNo);
            // LastPayment is the latest docket_date among the layby's 'LP' dockets, and null when
            // it has none.
            layby.LastPayment = paid.TryGetValue(layby.LaybyNo, out var p) ? p.LastDate : null;
        }
        return laybys;
    }

    private static List<LbPayItem> GetLaybyPayments(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        // Layby and sales order payments differ only in transaction code and target type; both
        // come from GetDocumentPayments.
        return GetDocumentPayments(conn, customerId, take, lastId, ct, LaybyPayment, (id, date, document, paymentNo, amount, type) => new LbPayItem
        {
            Id = id, Date = date, LaybyNo = document, PaymentNo = paymentNo, AmountPaid = amount, PaymentType = type
        });
    }

    private static List<SoPayItem> GetSalesOrderPayments(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        return GetDocumentPayments(conn, customerId, take, lastId, ct, SalesOrderPayment, (id, date, document, paymentNo, amount, type) => new SoPayItem
        {
            Id = id, Date = date, SalesOrderNo = document, PaymentNo = paymentNo, AmountPaid = amount, PaymentType = type
        });
    }

    /// <summary>
    /// Tenders (Payments rows) of the customer's payment dockets of one transaction code; the
    /// docket's original_id names the layby or sales order paid, its docket_id is the payment number.
    /// </summary>
    private static List<T> GetDocumentPayments<T>(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct,
        string transaction, Func<int, DateTime, int, int, double, string?, T> create)
    {
        // Rows are Payments tenders, so a payment docket paid with two tenders gives two rows with
        // the same PaymentNo. AmountPaid is the tender's amount, whereas GetPaidByDocument sums
        // the docket's total_inc.
        const string sql = @"
            SELECT {0}p.payment_id, d.docket_date, d.original_id, d.docket_id, p.amount, p.paymenttype
            FROM Payments AS p INNER JOIN Docket AS d ON p.docket_id = d.docket_id
            WHERE d.customer_id = ? AND d.[transaction] = ?{1}
            ORDER BY p.payment_id DESC";
        return Query(conn, sql, "p.payment_id", customerId, take, lastId, ct,
            r => create(Int(r, 0), Date(r, 1) ?? default, Int(r, 2), Int(r, 3), Num(r, 4), Text(r, 5)), transaction);
    }

    private static List<CsoItem> GetSpecialOrders(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}a.special_id, a.order_date, s.description, s.sell, a.quantity, a.status, a.stock_id
            FROM SpecialOrder AS a LEFT JOIN Stock AS s ON a.stock_id = s.stock_id
            WHERE a.customer_id = ?{1}
            ORDER BY a.special_id DESC";
        // The product and sell price come only from Stock. An order whose stock row is missing
        // gets Product "" and Sell 0 through the LEFT JOIN. A status with no SalesOrderLineStatus
        // member is shown as its number.
        return Query(conn, sql, "a.special_id", customerId, take, lastId, ct, r => new CsoItem
        {
            Id = Int(r, 0),
            Date = Date(r, 1) ?? default,
            Product = Text(r, 2) ?? "",
            Sell = Num(r, 3),
            Qty = Num(r, 4),
            Status = StatusName<SalesOrderLineStatus>(Int(r, 5)),
            StockId = Int(r, 6)
        });
    }

    private static List<SoQuoteItem> GetSalesOrders(OleDbConnection conn, int customerId, int? take, int? lastId, CancellationToken ct)
    {
        const string sql = @"
            SELECT {0}salesorder_id, salesorder_date, [transaction], status, total_inc
            FROM SalesOrder
            WHERE customer_id = ?{1}
            ORDER BY salesorder_id DESC";
        // Both orders and quotes are read, because no transaction code is filtered; Type carries
        // the code.
        var orders = Query(conn, sql, "salesorder_id", customerId, take, lastId, ct, r => new SoQuoteItem
        {
            Id = Int(r, 0),
            SalesOrderNo = Int(r, 0),
            Date = Date(r, 1) ?? default,
            Type = Text(r, 2),
            Status = StatusName<SalesOrderStatus>(Int(r, 3)),
            Total = Num(r, 4)
        });

        // A quote or order with no 'SP' dockets linked to it owes its full total.
        var paid = GetPaidByDocument(conn, customerId, ct, SalesOrderPayment);
        foreach (var order in orders)
        {
            order.Owing = Owing(order.Total, paid, order.SalesOrderNo);
        }
        return orders;
    }

    /// <summary>
    /// Sums the customer's payment dockets of the given codes by the document they pay
    /// (original_id): total_inc for payments, the Discount column for 'ID' discounts, as
    /// CustomerDbHelper's owing balance does; with the latest payment date.
    /// </summary>
    private static Dictionary<int, (double Paid, DateTime? LastDate)> GetPaidByDocument(
        OleDbConnection conn, int customerId, CancellationToken ct, params string[] transactions)
    {
        // One ? is written per code, so two codes give "IN (?, ?)". The same transactions array is
        // passed to Query as args, so marks and values stay in step. Query gets null take and
        // lastId, so {0} and {1} become empty.
        var sql = "SELECT {0}original_id, [transaction], total_inc, Discount, docket_date FROM Docket WHERE customer_id = ? AND [transaction] IN ("
                  + string.Join(", ", transactions.Select(_ => "?")) + "){1}";
        var paid = new Dictionary<int, (double Paid, DateTime? LastDate)>();
        foreach (var (originalId, transaction, totalInc, discount, date) in Query(conn, sql, "", customerId, null, null, ct,
                     r => (Int(r, 0), Text(r, 1), Num(r, 2), Num(r, 3), Date(r, 4)), transactions))
        {
            // A null original_id reads as 0 through Int. Such dockets are skipped, so an unlinked
            // payment reduces no document's balance.
            if (originalId == 0) continue;
            // The code comparison ignores case. Only 'ID' rows contribute their Discount; every
            // other code contributes total_inc.
            var amount = string.Equals(transaction, InvoiceDiscount, StringComparison.OrdinalIgnoreCase) ? discount : totalInc;
            var (sum, last) = paid.TryGetValue(originalId, out var p) ? p : (0.0, null);
            // For example, for document 42, an 'IP' of 60 and an 'ID' discount of 40 sum to 100,
            // and the later of their two dates is kept. A null date never replaces a stored one,
            // because the comparison with null is false; it is stored only while none is held yet.
            paid[originalId] = (sum + amount, last == null || date > last ? date : last);
        }
        return paid;
    }

    private static double Owing(double total, Dictionary<int, (double Paid, DateTime? LastDate)> paid, int documentId)
    {
        // For example, 100 - 99.9995 leaves 0.0005, which reads as 0. 100 - 60.004 leaves 39.996,
        // which rounds to 40. An overpayment such as -5 passes the Abs check and stays negative.
        // Math.Round uses its default midpoint-to-even rounding.
        var owing = total - (paid.TryGetValue(documentId, out var p) ? p.Paid : 0.0);
        // Floating-point residues within 0.001 of zero count as nothing owing.
        return Math.Abs(owing) > 0.001 ? Math.Round(owing, 2) : 0.0;
    }

    /// <summary>
    /// A defined value gives the enum member's name; an undefined one, such as 7, gives "7". A null
    /// column arrives as 0 through Int and is named if 0 is defined.
    /// </summary>
    private static string StatusName<TEnum>(int status) where TEnum : struct, Enum
        => Enum.IsDefined(typeof(TEnum), status) ? ((TEnum)Enum.ToObject(typeof(TEnum), status)).ToString() : status.ToString();

    /// <summary>
    /// DBNull reads as 0. Other values go through Convert, so numeric column types other than
    /// integers are converted too.
    /// </summary>
    private static int Int(DbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i));

    private static double Num(DbDataReader r, int i) => r.IsDBNull(i) ? 0.0 : Convert.ToDouble(r.GetValue(i));

    /// <summary>
    /// DBNull reads as null rather than "", so callers choose their own fallback.
    /// </summary>
    private static string? Text(DbDataReader r, int i) => r.IsDBNull(i) ? null : r.GetValue(i)?.ToString();

    /// <summary>
    /// Null for DBNull; the callers here turn it into DateTime's default with ?? default.
    /// </summary>
    private static DateTime? Date(DbDataReader r, int i) => r.IsDBNull(i) ? null : Convert.ToDateTime(r.GetValue(i));
}
