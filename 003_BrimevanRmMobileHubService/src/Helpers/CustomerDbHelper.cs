/*
 * Reads and writes customer and customer-address rows in a per-shopfront Access database file over
 * OleDb, and works out a customer's owing balance from recent.mdb plus an optional archive.mdb.
 * Each public method gets the shopfront's folder and password from AppConfig, checks that the file
 * exists, and opens its own connection, which it disposes before returning, so calls share no
 * connection state. Reads pass each row through cached column ordinals and tolerant reader helpers
 * into CustomerItem and CustomerAddressItem objects, and addresses are attached afterwards by
 * batched queries. Batch writes run every row of a request inside one transaction and report
 * per-row outcomes as counts. Exceptions raised inside each public method's main try block are
 * logged and rethrown, except DatabaseBusyException, which the two sync readers pass on without
 * logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;
using System.Data.Common;
using System.Threading;
using System.IO;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Holds no fields. Each call builds its own connection, commands and result lists from its
/// arguments and AppConfig.Instance.
/// </summary>
public static class CustomerDbHelper
{
    // ------------------------------------------------------------------ helpers

    private static string GetDbPath(string shopfrontId)
    {
        // Matches the shopfront by exact, case-sensitive Id, and the first match wins if several
        // share an Id. A missing entry or a blank FolderPath throws before any file access, so no
        // path is ever built from an empty folder.
        ShopfrontConfig? config = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        if (config == null || string.IsNullOrWhiteSpace(config.FolderPath))
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");

        // The database file name is fixed and only the folder varies per shopfront. Path.Combine
        // does not check that the file exists, so each caller follows it with File.Exists.
        return Path.Combine(config.FolderPath, "recent.mdb");
    }

    /// <summary>
    /// Repeats the configuration lookup on its own, so an unknown shopfront gives null here rather
    /// than throwing. Every caller in this class calls GetDbPath first, and GetDbPath throws for
    /// that case.
    /// </summary>
    private static string? GetDbPassword(string shopfrontId)
    {
        ShopfrontConfig? config = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        return config?.DatabasePassword;
    }

    /// <summary>
    /// Used only by the methods that open a plain OleDbConnection themselves. The two sync readers
    /// get a managed connection from OleDbConnectionManager.OpenConnection instead, passing it the
    /// path and password directly.
    /// </summary>
    private static string GetConnectionString(string mdbPath, string? password = null)
    {
        return OleDbConnectionManager.GetConnectionString(mdbPath, password);
    }

    // ------------------------------------------------------------------ Full sync (cursor-based)

    /// <summary>
    /// Returns (TotalCount, Items) for customers after the given cursor position.
    /// CustomerId is the incrementing cursor — caller replays it on the next page.
    /// TotalCount is a count of all rows with CustomerId > 0; Items is the slice starting at cursor.
    /// </summary>
    public static (int TotalCount, List<CustomerItem> Items) GetCustomerFullSyncAsync(
        string shopfrontId, int? afterCustomerId, int take, bool includeAddresses,
        CancellationToken cancellationToken = default)
    {
        // Configuration and file checks run outside the try, so an unknown shopfront or a missing
        // file surfaces as InvalidOperationException or FileNotFoundException without being logged
        // here.
        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        try
        {
            // The managed connection is disposed when the method returns or throws. The count, the
            // page query and the address enrichment below all run in order on this one open
            // connection.
            using var managedConn = OleDbConnectionManager.OpenConnection(dbPath, password, cancellationToken);

            // TotalCount covers every positive-ID row in the table, not only the rows after the
            // cursor. For example, with 1,000 customers and afterCustomerId 900, TotalCount stays
            // 1,000 while Items holds at most the IDs above 900.
            const string countSql = "SELECT COUNT(*) FROM Customer WHERE customer_id > 0";
            int totalCount;
            using (var countCmd = new OleDbCommand(countSql, managedConn.Connection))
            {
                countCmd.CommandTimeout = 60;
                totalCount = Convert.ToInt32(countCmd.ExecuteScalar());
            }

            // The page size is validated inside GetCustomerItemsWithCursor, so a bad take throws
            // only after the count query has already run.
            List<CustomerItem> items = GetCustomerItemsWithCursor(managedConn.Connection, afterCustomerId, take, cancellationToken);

            // Addresses are fetched only when the caller asks for them and the page is not empty.
            // Otherwise each item's Addresses keeps its initial value.
            if (includeAddresses && items.Count > 0)
                EnrichCustomersWithAddresses(managedConn.Connection, items, cancellationToken);

            return (totalCount, items);
        }
        catch (DatabaseBusyException)
        {
            throw; // Re-throw to let endpoint handle with 503
        }
        catch (Exception ex)
        {
            // Any other failure, including cancellation through the token, is logged here and
            // rethrown unchanged, so the caller still sees the original exception type.
            Logger.LogError(ex, "Error during GetCustomerFullSyncAsync");
            throw;
        }
    }

    // ------------------------------------------------------------------ Delta sync (date-based)

    /// <summary>
    /// Returns customers whose date_modified is newer than sinceDate.
    /// Used for incremental delta sync — syncs only changed records.
    /// date_modified is stored in LOCAL time by the MDB; we convert UTC input to local
    /// before querying so that records updated after the sync's UTC timestamp are not missed.
    /// </summary>
    public static (int TotalCount, List<CustomerItem> Items) GetCustomerDeltaSyncAsync(
        string shopfrontId, DateTime sinceDate, bool includeAddresses,
        CancellationToken cancellationToken = default)
    {
        // The same configuration and file checks as the full sync, also placed ahead of the try
        // block.
        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        try
        {
            // The changed-row query and the address lookup run one after the other on this single
            // managed connection.
            using var managedConn = OleDbConnectionManager.OpenConnection(dbPath, password, cancellationToken);

            var items = GetChangedCustomerItems(managedConn.Connection, sinceDate, cancellationToken);

            if (includeAddresses && items.Count > 0)
                EnrichCustomersWithAddresses(managedConn.Connection, items, cancellationToken);

            // Unlike the full sync, TotalCount here is just the number of changed rows returned.
            // The delta query has no paging, so every changed customer comes back in one list.
            return (items.Count, items);
        }
        catch (DatabaseBusyException)
        {
            throw; // Re-throw to let endpoint handle with 503
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetCustomerDeltaSyncAsync");
            throw;
        }
    }

    // ------------------------------------------------------------------ Batched CRUD lifecycle

    /// <summary>
    /// Bulk-update customers.
    /// Returns (updated, failed, missing).
    /// updated — rows the UPDATE changed.
    /// failed — UPDATE returned 0 rows even though customer_id was supplied (transient/locked/no row with that ID).
    /// missing — CustomerId was ≤ 0.
    /// </summary>
    public static (int Updated, int Failed, int Missing) UpdateCustomersAsync(
        string shopfrontId,
        List<(
            int CustomerId, string Surname, string? GivenNames, int? Grade, string? Company, string? Position,
            string? Salutation, bool? Status, string? Abn, string? Addr1, string? Addr2, string? Addr3,
            string? Suburb, string? State, string? Postcode, string? Country, string? Phone, string? Fax,
            string? Mobile, string? Email, bool? Account, int? OpenedId, int? OwnerId, bool? FromEOM,
            int? Days, double? Limit, bool? Overseas, int? DefaultDeliveryAddress, int? DocumentDeliveryType,
            string? Notes, string? Comments, string? Custom1, string? Custom2, bool? Inactive, DateTime? DateModified
        )> updates,
        CancellationToken cancellationToken = default)
    {
        // An empty or null list returns (0, 0, 0) before any configuration is read, so the call
        // succeeds even for an unknown shopfront.
        if (updates == null || updates.Count == 0)
            return (0, 0, 0);

        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        int updated = 0;
        int failed = 0;
        int missing = 0;

        try
        {
            // A plain connection rather than the managed one. It and the transaction are disposed
            // when the outer try ends, after Commit or Rollback has run.
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // OleDb binds ? placeholders by position, not by name. The parameter Add calls
                // below must therefore stay in exactly this column order, with customer_id last
                // for the WHERE clause. If either side is reordered, values land in the wrong
                // columns or fail with a type error.
                const string sql = @"UPDATE Customer SET 
                        surname = ?, given_names = ?, grade = ?,
                        company = ?, [position] = ?, salutation = ?, [status] = ?, abn = ?,
                        addr1 = ?, addr2 = ?, addr3 = ?, suburb = ?, [state] = ?, postcode = ?, country = ?,
                        phone = ?, fax = ?, mobile = ?, email = ?,
                        [account] = ?, opened_id = ?, owner_id = ?, fromEOM = ?, days = ?, [limit] = ?,
                        overseas = ?, default_delivery_address = ?, document_delivery_type = ?,
                        notes = ?, comments = ?, custom1 = ?, custom2 = ?, inactive = ?,
                        date_modified = ?
                      WHERE customer_id = ?";

                // One command serves the whole batch and is enlisted in the transaction, which
                // OleDb requires for commands on a connection with a pending transaction. Each row
                // overwrites every parameter value, so nothing carries over from the previous row.
                using var cmd = new OleDbCommand(sql, connection, transaction);
                cmd.CommandTimeout = 30;

                // The OleDbType of each parameter fixes how its value is sent: text columns as
                // VarWChar, flags as Boolean, whole numbers as Integer, limit as Double and
                // date_modified as Date.
                var pSurname = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pGivenNames = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pGrade = cmd.Parameters.Add("?", OleDbType.Integer);
                var pCompany = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pPosition = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pSalutation = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pStatus = cmd.Parameters.Add("?", OleDbType.Boolean);
                var pAbn = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddr1 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddr2 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddr3 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pSuburb = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pState = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pPostcode = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pCountry = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pPhone = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pFax = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pMobile = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pEmail = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAccount = cmd.Parameters.Add("?", OleDbType.Boolean);
                var pOpenedId = cmd.Parameters.Add("?", OleDbType.Integer);
                var pOwnerId = cmd.Parameters.Add("?", OleDbType.Integer);
                var pFromEOM = cmd.Parameters.Add("?", OleDbType.Boolean);
                var pDays = cmd.Parameters.Add("?", OleDbType.Integer);
                var pLimit = cmd.Parameters.Add("?", OleDbType.Double);
                var pOverseas = cmd.Parameters.Add("?", OleDbType.Boolean);
                var pDefaultDeliveryAddress = cmd.Parameters.Add("?", OleDbType.Integer);
                var pDocumentDeliveryType = cmd.Parameters.Add("?", OleDbType.Integer);
                var pNotes = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pComments = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pCustom1 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pCustom2 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pInactive = cmd.Parameters.Add("?", OleDbType.Boolean);
                var pDateModified = cmd.Parameters.Add("?", OleDbType.Date);
                var pCustomerId = cmd.Parameters.Add("?", OleDbType.Integer);

                // The tuple is deconstructed by position, so this variable order must follow the
                // element order in the method signature, not the SQL column order.
                foreach (var (customerId, surname, givenNames, grade, company, position, salutation, status, abn,
                    addr1, addr2, addr3, suburb, state, postcode, country, phone, fax, mobile, email, account,
                    openedId, ownerId, fromEOM, days, limit, overseas, defaultDeliveryAddr, docDeliveryType,
                    notes, comments, custom1, custom2, inactive, dateModified) in updates)
                {
                    // Cancellation throws inside the transaction's try, so the catch below rolls
                    // back every row already updated in this batch.
                    cancellationToken.ThrowIfCancellationRequested();

                    // A non-positive ID is counted as missing and skipped without touching the
                    // database. Such rows never reach the failed count.
                    if (customerId <= 0)
                    {
                        missing++;
                        continue;
                    }

                    // Every column is overwritten. A null field in the tuple writes DBNull and
                    // clears the stored value instead of leaving it alone, so callers must send
                    // complete records, not partial patches.
                    pSurname.Value = surname ?? (object)DBNull.Value;
                    pGivenNames.Value = givenNames ?? (object)DBNull.Value;
                    pGrade.Value = grade.HasValue ? (object)grade.Value : DBNull.Value;
                    pCompany.Value = company ?? (object)DBNull.Value;
                    pPosition.Value = position ?? (object)DBNull.Value;
                    pSalutation.Value = salutation ?? (object)DBNull.Value;
                    pStatus.Value = status.HasValue ? (object)status.Value : DBNull.Value;
                    pAbn.Value = abn ?? (object)DBNull.Value;
                    pAddr1.Value = addr1 ?? (object)DBNull.Value;
                    pAddr2.Value = addr2 ?? (object)DBNull.Value;
                    pAddr3.Value = addr3 ?? (object)DBNull.Value;
                    pSuburb.Value = suburb ?? (object)DBNull.Value;
                    pState.Value = state ?? (object)DBNull.Value;
                    pPostcode.Value = postcode ?? (object)DBNull.Value;
                    pCountry.Value = country ?? (object)DBNull.Value;
                    pPhone.Value = phone ?? (object)DBNull.Value;
                    pFax.Value = fax ?? (object)DBNull.Value;
                    pMobile.Value = mobile ?? (object)DBNull.Value;
                    pEmail.Value = email ?? (object)DBNull.Value;
                    pAccount.Value = account.HasValue ? (object)account.Value : DBNull.Value;
                    pOpenedId.Value = openedId.HasValue ? (object)openedId.Value : DBNull.Value;
                    pOwnerId.Value = ownerId.HasValue ? (object)ownerId.Value : DBNull.Value;
                    pFromEOM.Value = fromEOM.HasValue ? (object)fromEOM.Value : DBNull.Value;
                    pDays.Value = days.HasValue ? (object)days.Value : DBNull.Value;
                    pLimit.Value = limit.HasValue ? (object)limit.Value : DBNull.Value;
                    pOverseas.Value = overseas.HasValue ? (object)overseas.Value : DBNull.Value;
                    pDefaultDeliveryAddress.Value = defaultDeliveryAddr.HasValue ? (object)defaultDeliveryAddr.Value : DBNull.Value;
                    pDocumentDeliveryType.Value = docDeliveryType.HasValue ? (object)docDeliveryType.Value : DBNull.Value;
                    pNotes.Value = notes ?? (object)DBNull.Value;
                    pComments.Value = comments ?? (object)DBNull.Value;
                    pCustom1.Value = custom1 ?? (object)DBNull.Value;
                    pCustom2.Value = custom2 ?? (object)DBNull.Value;
                    pInactive.Value = inactive.HasValue ? (object)inactive.Value : DBNull.Value;
                    // A missing DateModified is stamped with the server's local clock, which
                    // matches the local-time convention the delta query relies on. A supplied
                    // value is written as given, with no conversion.
                    pDateModified.Value = dateModified ?? DateTime.Now;
                    pCustomerId.Value = customerId;

                    // The affected-row count is added rather than 1. For example, three inputs
                    // that each match one row give updated 3, while an ID with no matching row
                    // gives 0 and increments failed instead.
                    int rows = cmd.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        updated += rows;
                    }
                    else
                    {
                        failed++; // Update returned 0 rows despite customer_id being provided
                    }
                }

                // Commit runs only after the whole list has been processed. The counts reach the
                // return statement only on success, because any exception rolls back and rethrows
                // first.
                transaction.Commit();
            }
            catch
            {
                // Rollback undoes every row of the batch, including rows already counted as
                // updated, so a failure partway through leaves the table as it was and returns no
                // counts.
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            // This outer catch logs after the inner catch has already rolled back, so each failure
            // is logged once, at this level.
            Logger.LogError(ex, "Error during Customer Update");
            throw;
        }

        return (updated, failed, missing);
    }

    /// <summary>
    /// Bulk-update customer addresses.
    /// Returns (updated, failed).
    /// updated — rows the UPDATE changed.
    /// failed — AddressId or CustomerId ≤ 0, or the UPDATE returned 0 rows.
    /// </summary>
    public static (int Updated, int Failed) UpdateCustomerAddressesAsync(
        string shopfrontId,
        List<(
            int AddressId, int CustomerId, int? AddressNumber,
            string? Addr1, string? Addr2, string? Addr3, string? Suburb, string? State,
            string? Postcode, string? Country, string? Phone, string? Fax, string? Mobile, string? Email
        )> updates,
        CancellationToken cancellationToken = default)
    {
        // The same early return as the customer update: an empty list needs no configuration and
        // no file.
        if (updates == null || updates.Count == 0)
            return (0, 0);

        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        int updated = 0;
        int failed = 0;

        try
        {
            // A plain connection and transaction, disposed together when the outer try ends.
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // The WHERE clause needs both address_id and customer_id to match. An address
                // therefore cannot be moved to another customer through this method, and a
                // mismatched pair updates nothing and counts as failed.
                const string sql = @"UPDATE CustomerAddress SET
                        address_number = ?,
                        addr1 = ?, addr2 = ?, addr3 = ?, suburb = ?, [state] = ?, postcode = ?, country = ?,
                        phone = ?, fax = ?, mobile = ?, email = ?
                      WHERE address_id = ? AND customer_id = ?";

                using var cmd = new OleDbCommand(sql, connection, transaction);
                cmd.CommandTimeout = 30;

                // Parameters are added in the placeholder order of the SQL above: address_number
                // first, then address_id and customer_id last for the WHERE clause.
                var pAddrNumber = cmd.Parameters.Add("?", OleDbType.Integer);
                var pAddr1 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddr2 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddr3 = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pSuburb = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pState = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pPostcode = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pCountry = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pPhone = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pFax = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pMobile = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pEmail = cmd.Parameters.Add("?", OleDbType.VarWChar);
                var pAddressId = cmd.Parameters.Add("?", OleDbType.Integer);
                var pCustomerId = cmd.Parameters.Add("?", OleDbType.Integer);

                foreach (var (addressId, customerId, addrNumber, addr1, addr2, addr3, suburb, state,
                    postcode, country, phone, fax, mobile, email) in updates)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Unlike the customer update, invalid IDs count as failed rather than missing.
                    // The failed count therefore mixes rejected input with rows the UPDATE did not
                    // find.
                    if (addressId <= 0 || customerId <= 0)
                    {
                        failed++;
                        continue;
                    }

                    // As with customers, a null field overwrites the stored value with DBNull.
                    pAddrNumber.Value = addrNumber.HasValue ? (object)addrNumber.Value : DBNull.Value;
                    pAddr1.Value = addr1 ?? (object)DBNull.Value;
                    pAddr2.Value = addr2 ?? (object)DBNull.Value;
                    pAddr3.Value = addr3 ?? (object)DBNull.Value;
                    pSuburb.Value = suburb ?? (object)DBNull.Value;
                    pState.Value = state ?? (object)DBNull.Value;
                    pPostcode.Value = postcode ?? (object)DBNull.Value;
                    pCountry.Value = country ?? (object)DBNull.Value;
                    pPhone.Value = phone ?? (object)DBNull.Value;
                    pFax.Value = fax ?? (object)DBNull.Value;
                    pMobile.Value = mobile ?? (object)DBNull.Value;
                    pEmail.Value = email ?? (object)DBNull.Value;
                    pAddressId.Value = addressId;
                    pCustomerId.Value = customerId;

                    int rows = cmd.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        updated += rows;
                    }
                    else
                    {
                        failed++; // Update returned 0 rows despite address_id being provided
                    }
                }

                // Commits all address changes together. Any exception, including cancellation,
                // rolls them all back instead.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during CustomerAddress Update");
            throw;
        }

        return (updated, failed);
    }

    // ------------------------------------------------------------------ Batched CRUD lifecycle for Creates

    /// <summary>
    /// Bulk-create customers.
    /// Returns OK count, error count, the CustomerIds of the inserted rows (one per OK row; the supplied ID
    /// or the one assigned by the database) and the rows that failed with their reasons.
    /// </summary>
    public static (int OkCount, int ErrorCount, List<int> Ids, List<(int ItemIndex, string? CustomerIdentifier, string Reason)> ErrorRows)
        CreateCustomersAsync(
            string shopfrontId,
            List<(
                int? CustomerId, string? Barcode, string? Surname, string? GivenNames, int? Grade, string? Company,
                string? Position, string? Salutation, bool? Status, string? Abn, string? Notes, string? Comments,
                string? Custom1, string? Custom2, bool? Inactive, string? Addr1, string? Addr2, string? Addr3,
                string? Suburb, string? State, string? Postcode, string? Country, string? Phone, string? Fax,
                string? Mobile, string? Email, bool? Account, int? OpenedId, int? OwnerId, bool? FromEOM,
                int? Days, double? Limit, bool? Overseas, int? DefaultDeliveryAddress, int? DocumentDeliveryType
            )> customers,
            CancellationToken cancellationToken = default)
    {
        // Empty input returns zero counts and two new empty lists, never null, before any
        // configuration lookup.
        if (customers == null || customers.Count == 0)
            return (0, 0, new List<int>(), new List<(int, string?, string)>());

        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        int okCount = 0;
        int errorCount = 0;
        // generatedIds gets one entry per successful insert, in input order, so once a row fails
        // it no longer lines up with input indexes. For example, with inputs 0, 1 and 2 where 1
        // fails, Ids holds two entries, for rows 0 and 2. errorRows carries the input index needed
        // to match them up.
        var generatedIds = new List<int>();
        var errorRows = new List<(int Index, string? Name, string Reason)>();

        try
        {
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                // An index loop is used because the position feeds both the error rows and the
                // fallback display name.
                for (int i = 0; i < customers.Count; i++)
                {
                    var (customerId, barcode, surname, givenNames, grade, company, position, salutation, status, abn,
                        notes, comments, custom1, custom2, inactive, addr1, addr2, addr3, suburb, state, postcode,
                        country, phone, fax, mobile, email, account, openedId, ownerId, fromEOM, days, limit,
                        overseas, defaultDeliveryAddress, documentDeliveryType) = customers[i];
                    // Checked before the per-row try, so cancellation escapes to the outer catch
                    // and rolls back every insert so far, including successful ones.
                    cancellationToken.ThrowIfCancellationRequested();
                    // Chooses a label for logs and error rows: the barcode if it is not blank,
                    // else the surname, else a 1-based position. For example, a blank barcode and
                    // surname at i = 2 gives "Item 3".
                    string displayName = !string.IsNullOrWhiteSpace(barcode) ? barcode
                                      : !string.IsNullOrWhiteSpace(surname) ? surname
                                      : $"Item {i + 1}";
                    // Each row has its own try, so a failing insert is recorded and the loop goes
                    // on to the next row. The transaction is still committed at the end.
                    try
                    {
                        // Only a positive CustomerId is inserted explicitly. A null, zero or
                        // negative value leaves customer_id out of the INSERT, and the new value
                        // is read back through @@IDENTITY.
                        bool hasExplicitId = customerId.HasValue && customerId.Value > 0;

                        string sql;
                        // The two statements differ only by the leading customer_id column: 39
                        // placeholders against 38. The optional parameter added first below keeps
                        // every later position aligned.
                        if (hasExplicitId)
                        {
                            sql = @"INSERT INTO Customer (
                                customer_id, barcode, surname, given_names, grade, company, [position], salutation, [status], abn,
                                notes, comments, custom1, custom2, inactive,
                                addr1, addr2, addr3, suburb, [state], postcode, country,
                                phone, fax, mobile, email,
                                [account], opened_id, owner_id, fromEOM, days, [limit],
                                overseas, default_delivery_address, document_delivery_type,
                                [external], is_barcode_printed, date_created, date_modified
                            ) VALUES (
                                ?, ?, ?, ?, ?, ?, ?, ?, ?, ?,
                                ?, ?, ?, ?, ?,
                                ?, ?, ?, ?, ?, ?, ?,
                                ?, ?, ?, ?,
                                ?, ?, ?, ?, ?, ?,
                                ?, ?, ?,
                                ?, ?, ?, ?
                            )";
                        }
                        else
                        {
                            sql = @"INSERT INTO Customer (
                                barcode, surname, given_names, grade, company, [position], salutation, [status], abn,
                                notes, comments, custom1, custom2, inactive,
                                addr1, addr2, addr3, suburb, [state], postcode, country,
                                phone, fax, mobile, email,
                                [account], opened_id, owner_id, fromEOM, days, [limit],
                                overseas, default_delivery_address, document_delivery_type,
                                [external], is_barcode_printed, date_created, date_modified
                            ) VALUES (
                                ?, ?, ?, ?, ?, ?, ?, ?, ?,
                                ?, ?, ?, ?, ?,
                                ?, ?, ?, ?, ?, ?, ?,
                                ?, ?, ?, ?,
                                ?, ?, ?, ?, ?, ?,
                                ?, ?, ?,
                                ?, ?, ?, ?
                            )";
                        }

                        // A new command is built for each row because the SQL text and the number
                        // of parameters depend on whether the row carries an ID. The command is
                        // disposed at the end of each iteration.
                        using var cmd = new OleDbCommand(sql, connection, transaction);
                        cmd.CommandTimeout = 30;

                        // Must be added first so it lines up with customer_id, the first column of
                        // the explicit-ID statement.
                        if (hasExplicitId) cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId!.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)barcode ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)surname ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)givenNames ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = grade.HasValue ? (object)grade.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)company ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)position ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)salutation ?? DBNull.Value;
                        // Flags use GetValueOrDefault, so a missing status is stored as false
                        // rather than DBNull. UpdateCustomersAsync, by contrast, writes DBNull for
                        // a null flag.
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = status.GetValueOrDefault();
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)abn ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)notes ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)comments ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)custom1 ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)custom2 ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = inactive.GetValueOrDefault();
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr1 ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr2 ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr3 ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)suburb ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)state ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)postcode ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)country ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)phone ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)fax ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)mobile ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)email ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = account.GetValueOrDefault();
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = openedId.HasValue ? (object)openedId.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = ownerId.HasValue ? (object)ownerId.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = fromEOM.GetValueOrDefault();
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = days.HasValue ? (object)days.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Double).Value = limit.HasValue ? (object)limit.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = overseas.GetValueOrDefault();
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = defaultDeliveryAddress.HasValue ? (object)defaultDeliveryAddress.Value : DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Integer).Value = documentDeliveryType.HasValue ? (object)documentDeliveryType.Value : DBNull.Value;
                        // external and is_barcode_printed are always written as false for new
                        // customers.
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = (object?)false ?? DBNull.Value;
                        cmd.Parameters.Add("?", OleDbType.Boolean).Value = (object?)false ?? DBNull.Value;
                        // Both timestamps take the server's local time, consistent with the
                        // local-time date_modified that the delta sync compares against.
                        cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;
                        cmd.Parameters.Add("?", OleDbType.Date).Value = DateTime.Now;

                        // One inserted row marks success. The ID is then taken from the input or
                        // read back before the next row is inserted.
                        int rows = cmd.ExecuteNonQuery();
                        if (rows > 0)
                        {
                            int genId;
                            if (hasExplicitId)
                            {
                                genId = customerId!.Value;
                            }
                            else
                            {
                                // @@IDENTITY is read on the same connection and transaction right
                                // after the insert, so it returns the autonumber that this insert
                                // produced.
                                using var idCmd = new OleDbCommand("SELECT @@IDENTITY", connection, transaction);
                                genId = Convert.ToInt32(idCmd.ExecuteScalar());
                            }
                            generatedIds.Add(genId);
                            okCount++;
                        }
                        else
                        {
                            // Zero affected rows with no exception is recorded as an error with a
                            // fixed reason and logged as a warning rather than an error.
                            errorCount++;
                            errorRows.Add((i, displayName, "No rows affected - database did not accept the insert"));
                            Logger.LogWarning($"Customer insert returned 0 rows: {displayName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        string reason = ex.Message;
                        // The checks run in this order and the first match wins, so a message
                        // containing both "unique" and "constraint" is labelled a duplicate. A
                        // message that matches nothing becomes the reason unchanged.
                        if (ex.Message.Contains("duplicate", StringComparison.OrdinalIgnoreCase) ||
                            ex.Message.Contains("unique", StringComparison.OrdinalIgnoreCase))
                        {
                            reason = $"Duplicate value - {ex.Message}";
                        }
                        else if (ex.Message.Contains("constraint", StringComparison.OrdinalIgnoreCase))
                        {
                            reason = $"Constraint violation - {ex.Message}";
                        }
                        else if (ex.Message.Contains("foreign key", StringComparison.OrdinalIgnoreCase))
                        {
                            reason = $"Foreign key violation - {ex.Message}";
                        }
                        else if (ex.Message.Contains("type mismatch", StringComparison.OrdinalIgnoreCase) ||
                                 ex.Message.Contains("data type", StringComparison.OrdinalIgnoreCase))
                        {
                            reason = $"Data type mismatch - {ex.Message}";
                        }
                        // The row's error is recorded with its input index and label, then the
                        // loop moves on to the next customer.
                        errorRows.Add((i, displayName, reason));
                        Logger.LogError(ex, $"Error inserting customer '{displayName}' at index {i}");
                    }
                }
                // Reached even when some rows failed, so successful rows are committed alongside
                // the recorded errors. Only an exception that escapes the loop, such as
                // cancellation, reaches the rollback.
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during Customer Create");
            throw;
        }

        return (okCount, errorCount, generatedIds, errorRows);
    }

    /// <summary>
    /// Bulk-create customer addresses. Returns the number of rows inserted.
    /// </summary>
    public static int CreateCustomerAddressesAsync(
        string shopfrontId,
        List<(
            int? AddressId, int CustomerId, int? AddressNumber, string? Addr1, string? Addr2, string? Addr3,
            string? Suburb, string? State, string? Postcode, string? Country, string? Phone, string? Fax,
            string? Mobile, string? Email
        )> addresses,
        CancellationToken cancellationToken = default)
    {
        // Returns 0 for an empty list before any configuration or file check.
        if (addresses == null || addresses.Count == 0)
            return 0;

        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        // Counts successful inserts only. A row that affects nothing is neither counted nor
        // reported, and with no per-row catch, one failing row aborts the loop and rolls back the
        // whole batch.
        int rows_affected = 0;

        try
        {
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();
            using var transaction = connection.BeginTransaction();

            try
            {
                foreach (var (addressId, customerId, addrNumber, addr1, addr2, addr3, suburb, state,
                    postcode, country, phone, fax, mobile, email) in addresses)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A positive AddressId is inserted as given. Otherwise address_id is left out
                    // and no generated value is read back, so callers get no new IDs from this
                    // method.
                    bool hasExplicitId = addressId.HasValue && addressId.Value > 0;

                    string sql;
                    if (hasExplicitId)
                    {
                        sql = @"INSERT INTO CustomerAddress (
                            address_id, customer_id, address_number,
                            addr1, addr2, addr3, suburb, [state], postcode, country,
                            phone, fax, mobile, email
                        ) VALUES (
                            ?, ?, ?,
                            ?, ?, ?, ?, ?, ?, ?,
                            ?, ?, ?, ?
                        )";
                    }
                    else
                    {
                        sql = @"INSERT INTO CustomerAddress (
                            customer_id, address_number,
                            addr1, addr2, addr3, suburb, [state], postcode, country,
                            phone, fax, mobile, email
                        ) VALUES (
                            ?, ?,
                            ?, ?, ?, ?, ?, ?, ?,
                            ?, ?, ?, ?
                        )";
                    }

                    using var cmd = new OleDbCommand(sql, connection, transaction);
                    cmd.CommandTimeout = 30;

                    // Must come first to match address_id's position in the explicit-ID statement.
                    // customer_id follows in both forms.
                    if (hasExplicitId) cmd.Parameters.Add("?", OleDbType.Integer).Value = addressId!.Value;
                    // customerId is written as supplied, including zero or negative values.
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId;
                    cmd.Parameters.Add("?", OleDbType.Integer).Value = addrNumber.HasValue ? (object)addrNumber.Value : DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr1 ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr2 ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)addr3 ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)suburb ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)state ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)postcode ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)country ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)phone ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)fax ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)mobile ?? DBNull.Value;
                    cmd.Parameters.Add("?", OleDbType.VarWChar).Value = (object?)email ?? DBNull.Value;

                    // Only a positive affected-row count raises the total, so the return value can
                    // be smaller than the input count without any error.
                    int rows = cmd.ExecuteNonQuery();
                    if (rows > 0)
                    {
                        rows_affected++;
                    }
                }
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during CustomerAddress Create");
            throw;
        }

        return rows_affected;
    }

    // ------------------------------------------------------------------ Sync metadata

    /// <summary>
    /// Returns count, min/max customer_id, and a checksum of all customer IDs as a snapshot for the client.
    /// IdChecksum is the sum of all customer IDs — an order-insensitive checksum.
    /// </summary>
    public static CustomerSyncMetadata GetCustomerSyncMetadata(
        string shopfrontId,
        CancellationToken cancellationToken = default)
    {
        // The same configuration and file checks as the other readers. The three queries below all
        // run on one plain connection.
        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        try
        {
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();

            int count = 0;
            int minId = 0;
            int maxId = 0;

            // Get count and min/max
            const string countSql = "SELECT COUNT(*) FROM Customer WHERE customer_id > 0";
            using (var cmd = new OleDbCommand(countSql, connection))
            {
                cmd.CommandTimeout = 60;
                // Every statistic in this method uses the same customer_id > 0 filter, so Count
                // and the checksum describe the same set of rows as the full sync's TotalCount.
                count = Convert.ToInt32(cmd.ExecuteScalar());
            }

            if (count > 0)
            {
                // Only get min/max if there are records
                using var minMaxCmd = new OleDbCommand(
                    "SELECT MIN(customer_id), MAX(customer_id) FROM Customer WHERE customer_id > 0", connection);
                minMaxCmd.CommandTimeout = 60;
                using var reader = minMaxCmd.ExecuteReader();
                // MIN and MAX come back together in one row. A NULL from either leaves its value
                // at 0, the same result as an empty table.
                if (reader.Read())
                {
                    minId = reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader.GetValue(0));
                    maxId = reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1));
                }
            }

            // Sum of every customer ID as an order-insensitive checksum.
            long idChecksum = 0;
            // The running total is a long, so summing many large IDs cannot overflow it. For
            // example, IDs 3, 5 and 9 give 17.
            using var idsCmd = new OleDbCommand("SELECT customer_id FROM Customer WHERE customer_id > 0", connection);
            idsCmd.CommandTimeout = 120; // Long timeout for potentially 20k+ records
            using var idsReader = idsCmd.ExecuteReader();
            while (idsReader.Read())
            {
                // Cancellation is checked on each row, so a long scan can stop between rows. The
                // using declarations dispose the reader and connection as the exception leaves.
                cancellationToken.ThrowIfCancellationRequested();
                if (!idsReader.IsDBNull(0))
                    idChecksum += Convert.ToInt32(idsReader.GetValue(0));
            }

            // MinCustomerId and MaxCustomerId stay 0 when Count is 0, and IdChecksum is then 0 as
            // well.
            return new CustomerSyncMetadata
            {
                Count = count,
                MinCustomerId = minId,
                MaxCustomerId = maxId,
                IdChecksum = idChecksum
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetCustomerSyncMetadata");
            throw;
        }
    }

    /// <summary>
    /// Returns all customer IDs within the given range (inclusive).
    /// Used by client for integrity checking to detect gaps between markers.
    /// </summary>
    public static List<int> GetCustomerIdsInRange(
        string shopfrontId,
        int fromCustomerId,
        int toCustomerId,
        CancellationToken cancellationToken = default)
    {
        // The same configuration and file checks as the other readers. A fromCustomerId greater
        // than toCustomerId simply gives an empty list.
        string dbPath = GetDbPath(shopfrontId);
        string? password = GetDbPassword(shopfrontId);

        if (!File.Exists(dbPath))
            throw new FileNotFoundException($"Database not found: {dbPath}");

        var ids = new List<int>();

        try
        {
            using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
            connection.Open();

            // Both bounds are inclusive and the rows are sorted ascending, so a caller can compare
            // the list directly with its own sorted IDs for that range. For example, the range 10
            // to 15 with rows 10, 12 and 15 returns [10, 12, 15].
            const string sql = "SELECT customer_id FROM Customer WHERE customer_id >= ? AND customer_id <= ? ORDER BY customer_id";

            using var cmd = new OleDbCommand(sql, connection);
            cmd.CommandTimeout = 60;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = fromCustomerId;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = toCustomerId;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!reader.IsDBNull(0))
                    ids.Add(Convert.ToInt32(reader.GetValue(0)));
            }

            return ids;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetCustomerIdsInRange");
            throw;
        }
    }
    /// <summary>
    /// Resolves the shopfront here instead of through GetDbPath because it needs two files from the
    /// folder: recent.mdb is required and throws if absent, while archive.mdb is optional. Returns
    /// the combined owing, the stored limit and the credit still available.
    /// </summary>
    public static (double TotalOwing, double CreditLimit, double AvailableCredit) GetCustomerOwingBalance(
        string shopfrontId,
        int customerId,
        CancellationToken cancellationToken = default)
    {
        // Get shopfront config for database paths
        ShopfrontConfig? config = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        if (config == null || string.IsNullOrWhiteSpace(config.FolderPath))
            throw new InvalidOperationException($"Shopfront '{shopfrontId}' not found in appsettings.json");

        // Both files are opened with the shopfront's single configured password.
        string recentDbPath = Path.Combine(config.FolderPath, "recent.mdb");
        string archiveDbPath = Path.Combine(config.FolderPath, "archive.mdb");
        string? password = config.DatabasePassword;

        if (!File.Exists(recentDbPath))
            throw new FileNotFoundException($"Database not found: {recentDbPath}");

        double totalOwing = 0.0;
        double creditLimit = 0.0;

        try
        {
            // Calculate owing from recent database
            totalOwing = GetOwingFromDatabase(recentDbPath, password, customerId, cancellationToken);

            // Add owing from archive if it exists
            if (File.Exists(archiveDbPath))
            {
                // Archive owing is added to recent owing. Each call opens and closes its own
                // connection to its file, and invoices are matched only with payments held in the
                // same file.
                totalOwing += GetOwingFromDatabase(archiveDbPath, password, customerId, cancellationToken);
            }

            // Get credit limit from customer record
            creditLimit = GetCustomerCreditLimit(recentDbPath, password, customerId, cancellationToken);

            // Calculate available credit
            double availableCredit = 0.0;
            // Available credit is computed only when the limit is positive. For example, limit 500
            // and owing 350 give 150, and owing 650 gives -150. A limit of 0, or a customer not
            // found, gives 0 whatever the owing.
            if (creditLimit > 0)
            {
                availableCredit = creditLimit - totalOwing;
            }

            return (totalOwing, creditLimit, availableCredit);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during GetCustomerOwingBalance");
            throw;
        }
    }

    /// <summary>
    /// Matches each invoice with the payments and discounts that point to it through original_id,
    /// all within this one database file, and sums what is left. Opens a fresh connection that is
    /// disposed on return, and runs at most two queries.
    /// </summary>
    private static double GetOwingFromDatabase(string dbPath, string? password, int customerId, CancellationToken cancellationToken)
    {
        double totalOwing = 0.0;

        using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
        connection.Open();

        // Get all invoices (IV) for this customer, keyed by docket_id
        var invoices = new Dictionary<int, (DateTime docketDate, double totalInc)>();

        const string invoicesSql = "SELECT docket_id, docket_date, total_inc FROM Docket WHERE customer_id = ? AND [transaction] = 'IV'";

        using (var cmd = new OleDbCommand(invoicesSql, connection))
        {
            cmd.CommandTimeout = 60;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();

                int docketId = Convert.ToInt32(reader["docket_id"]);
                // A NULL date becomes DateTime.MinValue and a NULL total becomes 0.0, so a row
                // with missing values still yields an entry instead of throwing.
                DateTime docketDate = reader.IsDBNull(reader.GetOrdinal("docket_date")) ? DateTime.MinValue : Convert.ToDateTime(reader["docket_date"]);
                double totalInc = reader.IsDBNull(reader.GetOrdinal("total_inc")) ? 0.0 : Convert.ToDouble(reader["total_inc"]);

                invoices[docketId] = (docketDate, totalInc);
            }
        }

        // With no invoices the customer owes nothing in this file, so the payments query is
        // skipped.
        if (invoices.Count == 0)
            return 0.0;

        // Get all payments (IP) and discounts (ID) for this customer
        var paymentsAndDiscounts = new Dictionary<int, (double payments, double discounts)>();

        // Payments and discounts are read in one query and grouped by the docket they reference.
        // Those keys are matched against invoice docket_ids below.
        const string paymentsSql = "SELECT original_id, [transaction], total_inc, Discount FROM Docket WHERE customer_id = ? AND [transaction] IN ('ID','IP')";

        using (var cmd = new OleDbCommand(paymentsSql, connection))
        {
            cmd.CommandTimeout = 60;
            cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId;

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                cancellationToken.ThrowIfCancellationRequested();

                int originalId = reader.IsDBNull(reader.GetOrdinal("original_id")) ? 0 : Convert.ToInt32(reader["original_id"]);
                // Rows with a NULL or zero original_id are skipped because they cannot be matched
                // to any invoice.
                if (originalId == 0)
                    continue;

                // A NULL transaction code becomes an empty string through DBNull.ToString, so it
                // matches neither branch below and adds nothing.
                string transaction = reader["transaction"]?.ToString() ?? "";
                double totalInc = reader.IsDBNull(reader.GetOrdinal("total_inc")) ? 0.0 : Convert.ToDouble(reader["total_inc"]);
                double discount = reader.IsDBNull(reader.GetOrdinal("Discount")) ? 0.0 : Convert.ToDouble(reader["Discount"]);

                if (!paymentsAndDiscounts.ContainsKey(originalId))
                {
                    paymentsAndDiscounts[originalId] = (0.0, 0.0);
                }

                var (existingPayments, existingDiscounts) = paymentsAndDiscounts[originalId];

                // Payments add their total_inc, while discounts add the Discount column instead.
                // For example, an IP row of 60 and an ID row with Discount 5, both against invoice
                // 42, leave (60, 5) under key 42.
                if (transaction == "IP")
                {
                    paymentsAndDiscounts[originalId] = (existingPayments + totalInc, existingDiscounts);
                }
                else if (transaction == "ID")
                {
                    paymentsAndDiscounts[originalId] = (existingPayments, existingDiscounts + discount);
                }
            }
        }

        // Calculate owing for each invoice
        foreach (var (docketId, invoice) in invoices)
        {
            double payments = 0.0;
            double discounts = 0.0;

            // An invoice with no matching payments or discounts counts its full total_inc.
            if (paymentsAndDiscounts.TryGetValue(docketId, out var totals))
            {
                payments = totals.payments;
                discounts = totals.discounts;
            }

            // For example, an invoice total of 100 with payments of 60 and discounts of 5 leaves
            // 35 owing. An overpayment gives a negative figure, which is also added and lowers the
            // total.
            double invoiceOwing = invoice.totalInc - (payments + discounts);

            // For example, a net of 0.0005 is dropped, while 0.002 or -0.002 is added to the
            // total.
            if (Math.Abs(invoiceOwing) > 0.001) // Consider tiny differences as zero
            {
                totalOwing += invoiceOwing;
            }
        }

        return totalOwing;
    }

    /// <summary>
    /// Reads the limit column for one customer from its own connection. A customer not found and a
    /// NULL limit both give 0.0, which GetCustomerOwingBalance treats as no limit when working out
    /// available credit.
    /// </summary>
    private static double GetCustomerCreditLimit(string dbPath, string? password, int customerId, CancellationToken cancellationToken)
    {
        using var connection = new OleDbConnection(GetConnectionString(dbPath, password));
        connection.Open();

        const string sql = "SELECT [limit] FROM Customer WHERE customer_id = ?";

        using var cmd = new OleDbCommand(sql, connection);
        cmd.CommandTimeout = 30;
        cmd.Parameters.Add("?", OleDbType.Integer).Value = customerId;

        var result = cmd.ExecuteScalar();
        if (result == null || result == DBNull.Value)
            return 0.0;

        return Convert.ToDouble(result);
    }
    /// <summary>
    /// Cursor-based cold sync: returns rows WHERE customer_id &gt; @afterCustomerId ORDER BY customer_id
    /// up to @take rows. The caller uses the last returned customer_id as the next cursor value.
    /// </summary>
    private static List<CustomerItem> GetCustomerItemsWithCursor(
        OleDbConnection conn, int? afterCustomerId, int take, CancellationToken cancellationToken)
    {
        // take is validated before it is spliced into the SQL text, so only an integer from 1 to
        // 100000 can reach the TOP clause. The same range bounds the list's preallocated capacity.
        if (take <= 0 || take > 100000)
            throw new ArgumentOutOfRangeException(nameof(take), "Take must be between 1 and 100000");

        var result = new List<CustomerItem>(take);

        // OleDb MDB does not support LIMIT — use TOP instead.
        string sql = $@"
            SELECT TOP {take}
                customer_id, barcode, grade, notes, comments, [status],
                custom1, custom2, inactive, date_modified,
                surname, given_names, [position], company, salutation,
                [account], opened_id, owner_id, [limit], days, fromEOM,
                addr1, addr2, addr3, suburb, [state], postcode, country,
                phone, fax, mobile, email, abn, overseas, [external],
                date_created, is_barcode_printed, document_delivery_type,
                group_email_exclusion_id, default_delivery_address
            FROM Customer
            WHERE customer_id > ?
            ORDER BY customer_id";

        using var cmd = new OleDbCommand(sql, conn);
        cmd.CommandTimeout = 60;
        // A null cursor becomes 0, so the first page starts at the lowest positive ID, matching
        // the count query's filter. Paging continues with the last returned CustomerId: after a
        // page ending at ID 213, the next call passes 213.
        cmd.Parameters.Add("?", OleDbType.Integer).Value = afterCustomerId ?? 0;

        using var reader = cmd.ExecuteReader();
        // Column positions are looked up once for this reader and reused for every row, instead of
        // resolving names on each read.
        var o = CacheOrdinals(reader);
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(MapReaderToCustomerItem(reader, o));
        }

        return result;
    }

    /// <summary>
    /// Returns customers changed after the given UTC date (date_modified stored as local time).
    /// </summary>
    private static List<CustomerItem> GetChangedCustomerItems(
        OleDbConnection conn, DateTime sinceDateUtc, CancellationToken cancellationToken)
    {
        // The MDB stores date_modified in LOCAL time (see UpdateCustomersAsync params).
        // Convert UTC input to local so the delta query does not wrongly skip records
        // updated in the last hours before the last sync's UTC timestamp.
        DateTime sinceDateLocal = sinceDateUtc.ToLocalTime();

        // ToLocalTime shifts a Utc or Unspecified input from UTC to local time. A value that is
        // already of Kind Local is returned unchanged.
        var result = new List<CustomerItem>();

        // Unlike the cursor query there is no TOP, so all changed rows come back in one list. The
        // strict greater-than leaves out a row whose date_modified equals the since time exactly.
        const string sql = @"
            SELECT 
                customer_id, barcode, grade, notes, comments, [status],
                custom1, custom2, inactive, date_modified,
                surname, given_names, [position], company, salutation,
                [account], opened_id, owner_id, [limit], days, fromEOM,
                addr1, addr2, addr3, suburb, [state], postcode, country,
                phone, fax, mobile, email, abn, overseas, [external],
                date_created, is_barcode_printed, document_delivery_type,
                group_email_exclusion_id, default_delivery_address
            FROM Customer
            WHERE customer_id > 0
              AND date_modified > ?
            ORDER BY customer_id";

        using var cmd = new OleDbCommand(sql, conn);
        cmd.CommandTimeout = 120;
        cmd.Parameters.Add("?", OleDbType.Date).Value = sinceDateLocal;

        using var reader = cmd.ExecuteReader();
        var o = CacheOrdinals(reader);
        while (reader.Read())
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.Add(MapReaderToCustomerItem(reader, o));
        }

        return result;
    }

    /// <summary>
    /// Gives every customer in the list a non-null Addresses list, empty when no address rows
    /// exist, after fetching the addresses for all their IDs in batched queries on the caller's
    /// connection.
    /// </summary>
    private static void EnrichCustomersWithAddresses(
        OleDbConnection conn, List<CustomerItem> customers, CancellationToken cancellationToken)
    {
        if (customers.Count == 0) return;

        var customerIds = customers.Select(c => c.CustomerId).ToList();
        var addressesByCustomer = GetAddressesForCustomers(conn, customerIds, cancellationToken);

        foreach (var customer in customers)
        {
            // If the same CustomerId appears twice in the list, both items receive the same list
            // instance.
            if (addressesByCustomer.TryGetValue(customer.CustomerId, out var addresses))
            {
                customer.Addresses = addresses;
            }
            else
            {
                customer.Addresses = new List<CustomerAddressItem>();
            }
        }
    }

    /// <summary>
    /// Groups address rows by customer_id. A customer with no addresses gets no key, and the caller
    /// maps that to an empty list.
    /// </summary>
    private static Dictionary<int, List<CustomerAddressItem>> GetAddressesForCustomers(
        OleDbConnection conn, List<int> customerIds, CancellationToken cancellationToken)
    {
        var result = new Dictionary<int, List<CustomerAddressItem>>();

        if (customerIds.Count == 0) return result;

        // Batch queries in chunks to avoid parameter limits
        const int batchSize = 500;
        // For example, 1,200 IDs run as three queries with 500, 500 and 200 placeholders. Each
        // batch builds its own command and reader, and both are disposed before the next batch
        // starts.
        for (int i = 0; i < customerIds.Count; i += batchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var batch = customerIds.Skip(i).Take(batchSize).ToList();
            // One ? per ID, bound by position in the same order by the loop below, so the IDs
            // never enter the SQL text.
            var placeholders = string.Join(",", batch.Select(_ => "?"));

            var sql = $@"
                SELECT address_id, customer_id, address_number,
                       addr1, addr2, addr3, suburb, state, postcode, country,
                       phone, fax, mobile, email
                FROM CustomerAddress
                WHERE customer_id IN ({placeholders})
                ORDER BY customer_id, address_number";

            using var cmd = new OleDbCommand(sql, conn);
            cmd.CommandTimeout = 60;
            foreach (var id in batch)
                cmd.Parameters.Add("?", OleDbType.Integer).Value = id;

            using var reader = cmd.ExecuteReader();
            // Rows arrive sorted by customer_id, then address_number, so each customer's list is
            // in address_number order. Cancellation is checked once per batch, not on each row.
            while (reader.Read())
            {
                var addr = MapReaderToAddressItem(reader);
                if (!result.TryGetValue(addr.CustomerId, out var list))
                {
                    list = new List<CustomerAddressItem>();
                    result[addr.CustomerId] = list;
                }
                list.Add(addr);
            }
        }

        return result;
    }

    // -------------------------------------------------------------------
    // Mapping helpers

    private static CustomerOrdinals CacheOrdinals(DbDataReader reader) => new()
    {
        CustomerId            = reader.GetOrdinal("customer_id"),
        Barcode               = TryGetOrdinal(reader, "barcode"),
        Grade                 = TryGetOrdinal(reader, "grade"),
        Notes                 = TryGetOrdinal(reader, "notes"),
        Comments              = TryGetOrdinal(reader, "comments"),
        Status                = TryGetOrdinal(reader, "status"),
        Custom1               = TryGetOrdinal(reader, "custom1"),
        Custom2               = TryGetOrdinal(reader, "custom2"),
        Inactive              = TryGetOrdinal(reader, "inactive"),
        DateModified          = TryGetOrdinal(reader, "date_modified"),
        Surname               = TryGetOrdinal(reader, "surname"),
        GivenNames            = TryGetOrdinal(reader, "given_names"),
        Position              = TryGetOrdinal(reader, "position"),
        Company               = TryGetOrdinal(reader, "company"),
        Salutation            = TryGetOrdinal(reader, "salutation"),
        Account               = TryGetOrdinal(reader, "account"),
        OpenedId              = TryGetOrdinal(reader, "opened_id"),
        OwnerId               = TryGetOrdinal(reader, "owner_id"),
        Limit                 = TryGetOrdinal(reader, "limit"),
        Days                  = TryGetOrdinal(reader, "days"),
        FromEOM               = TryGetOrdinal(reader, "fromEOM"),
        Addr1                 = TryGetOrdinal(reader, "addr1"),
        Addr2                 = TryGetOrdinal(reader, "addr2"),
        Addr3                 = TryGetOrdinal(reader, "addr3"),
        Suburb                = TryGetOrdinal(reader, "suburb"),
        State                 = TryGetOrdinal(reader, "state"),
        Postcode              = TryGetOrdinal(reader, "postcode"),
        Country               = TryGetOrdinal(reader, "country"),
        Phone                 = TryGetOrdinal(reader, "phone"),
        Fax                   = TryGetOrdinal(reader, "fax"),
        Mobile                = TryGetOrdinal(reader, "mobile"),
        Email                 = TryGetOrdinal(reader, "email"),
        Abn                   = TryGetOrdinal(reader, "abn"),
        Overseas              = TryGetOrdinal(reader, "overseas"),
        External              = TryGetOrdinal(reader, "external"),
        DateCreated           = TryGetOrdinal(reader, "date_created"),
        IsBarcodePrinted      = TryGetOrdinal(reader, "is_barcode_printed"),
        DocumentDeliveryType  = TryGetOrdinal(reader, "document_delivery_type"),
        GroupEmailExclusionId = TryGetOrdinal(reader, "group_email_exclusion_id"),
        DefaultDeliveryAddress = TryGetOrdinal(reader, "default_delivery_address")
    };

    /// <summary>
    /// GetOrdinal throws when the reader has no column of that name. This turns the throw into -1,
    /// which every Get helper below treats as absent and maps to null, 0 or false.
    /// </summary>
    private static int TryGetOrdinal(DbDataReader reader, string name)
    {
        try { return reader.GetOrdinal(name); }
        catch { return -1; }
    }

    /// <summary>
    /// Each field goes through its matching helper, so a missing or NULL column becomes null for
    /// nullable fields, 0 for CustomerId and false for flags. Only customer_id is required, because
    /// CacheOrdinals reads it with plain GetOrdinal and throws if it is absent.
    /// </summary>
    private static CustomerItem MapReaderToCustomerItem(DbDataReader reader, CustomerOrdinals o)
    {
        return new CustomerItem
        {
            CustomerId           = GetInt(reader,        o.CustomerId),
            Barcode              = GetString(reader,     o.Barcode),
            Grade                = GetNullableInt(reader, o.Grade),
            Notes                = GetString(reader,     o.Notes),
            Comments             = GetString(reader,     o.Comments),
            Status               = GetBool(reader,       o.Status),
            Custom1              = GetString(reader,     o.Custom1),
            Custom2              = GetString(reader,     o.Custom2),
            Inactive             = GetBool(reader,       o.Inactive),
            DateModified         = GetNullableDateTime(reader, o.DateModified),
            Surname              = GetString(reader,     o.Surname),
            GivenNames           = GetString(reader,     o.GivenNames),
            Position             = GetString(reader,     o.Position),
            Company              = GetString(reader,     o.Company),
            Salutation           = GetString(reader,     o.Salutation),
            Account              = GetBool(reader,       o.Account),
            OpenedId             = GetNullableInt(reader, o.OpenedId),
            OwnerId              = GetNullableInt(reader, o.OwnerId),
            Limit                = GetNullableDouble(reader, o.Limit),
            Days                 = GetNullableInt(reader, o.Days),
            FromEOM              = GetBool(reader,       o.FromEOM),
            Addr1                = GetString(reader,     o.Addr1),
            Addr2                = GetString(reader,     o.Addr2),
            Addr3                = GetString(reader,     o.Addr3),
            Suburb               = GetString(reader,     o.Suburb),
            State                = GetString(reader,     o.State),
            Postcode             = GetString(reader,     o.Postcode),
            Country              = GetString(reader,     o.Country),
            Phone                = GetString(reader,     o.Phone),
            Fax                  = GetString(reader,     o.Fax),
            Mobile               = GetString(reader,     o.Mobile),
            Email                = GetString(reader,     o.Email),
            Abn                  = GetString(reader,     o.Abn),
            Overseas             = GetBool(reader,       o.Overseas),
            External             = GetBool(reader,       o.External),
            DateCreated          = GetNullableDateTime(reader, o.DateCreated),
            IsBarcodePrinted     = GetBool(reader,       o.IsBarcodePrinted),
            DocumentDeliveryType = GetNullableInt(reader, o.DocumentDeliveryType),
            GroupEmailExclusionId = GetNullableInt(reader, o.GroupEmailExclusionId),
            DefaultDeliveryAddress = GetNullableInt(reader, o.DefaultDeliveryAddress)
        };
    }

    /// <summary>
    /// Looks column names up on every row instead of caching them. address_id and customer_id use
    /// plain GetOrdinal and throw if missing, while the other fields fall back to null.
    /// </summary>
    private static CustomerAddressItem MapReaderToAddressItem(DbDataReader reader)
    {
        return new CustomerAddressItem
        {
            AddressId     = GetInt(reader, reader.GetOrdinal("address_id")),
            CustomerId    = GetInt(reader, reader.GetOrdinal("customer_id")),
            AddressNumber = GetNullableInt(reader, TryGetOrdinal(reader, "address_number")),
            Addr1         = GetString(reader, TryGetOrdinal(reader, "addr1")),
            Addr2         = GetString(reader, TryGetOrdinal(reader, "addr2")),
            Addr3         = GetString(reader, TryGetOrdinal(reader, "addr3")),
            Suburb        = GetString(reader, TryGetOrdinal(reader, "suburb")),
            State         = GetString(reader, TryGetOrdinal(reader, "state")),
            Postcode      = GetString(reader, TryGetOrdinal(reader, "postcode")),
            Country       = GetString(reader, TryGetOrdinal(reader, "country")),
            Phone         = GetString(reader, TryGetOrdinal(reader, "phone")),
            Fax           = GetString(reader, TryGetOrdinal(reader, "fax")),
            Mobile        = GetString(reader, TryGetOrdinal(reader, "mobile")),
            Email         = GetString(reader, TryGetOrdinal(reader, "email"))
        };
    }

    // -------------------------------------------------------------------
    // Safe reader helpers

    private static string? GetString(DbDataReader reader, int ordinal)
    {
        // Any stored value is turned into text with ToString, so a number read through this helper
        // comes back as its string form: 3000 becomes "3000".
        if (ordinal < 0) return null;
        return reader.IsDBNull(ordinal) ? null : reader.GetValue(ordinal)?.ToString();
    }

    /// <summary>
    /// NULL and absent columns both read as 0, so a zero result does not show which case occurred.
    /// </summary>
    private static int GetInt(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return 0;
        return reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Unlike GetInt, both NULL and an absent column give null, so callers can tell a missing value
    /// from 0.
    /// </summary>
    private static int? GetNullableInt(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return null;
        return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Tries exact runtime types first, then text, then Convert, and returns null instead of
    /// throwing for anything it cannot read. For example, a decimal 12.5 becomes 12.5, and the
    /// string "abc" gives null.
    /// </summary>
    private static double? GetNullableDouble(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return null;
        if (reader.IsDBNull(ordinal)) return null;

        object value = reader.GetValue(ordinal);

        // If already a double or decimal, convert directly
        if (value is double d) return d;
        // Access currency and decimal values arrive as decimal and are narrowed to double, which
        // keeps only double precision.
        if (value is decimal m) return (double)m;
        if (value is int i) return i;
        if (value is float f) return f;

        // Try to parse as string if it's text
        if (value is string s)
        {
            // TryParse uses the current culture's number format, so how text is read depends on
            // the server's locale settings.
            if (double.TryParse(s, out double parsed))
                return parsed;
            return null;
        }

        // Last resort: try Convert, but return null on failure instead of throwing
        try
        {
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reduces every flag representation to true or false. NULL, absent, unparseable and unknown
    /// values all give false.
    /// </summary>
    private static bool GetBool(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return false;
        if (reader.IsDBNull(ordinal)) return false;

        object value = reader.GetValue(ordinal);

        // Handle different types that may be returned from Access
        if (value is bool b) return b;
        if (value is int i) return i != 0;
        if (value is short s) return s != 0;
        if (value is long l) return l != 0;
        
        // Handle string representations
        if (value is string str)
        {
            // Text is tried as a boolean word first, then as any integer ("0" gives false, "-1"
            // gives true), then against the listed words. For example, "Yes" and "y" give true,
            // and "No" gives false.
            if (bool.TryParse(str, out bool boolResult))
                return boolResult;
            if (int.TryParse(str, out int intResult))
                return intResult != 0;
            // Handle Yes/No, "1"/"0" strings
            return str.Equals("Yes", StringComparison.OrdinalIgnoreCase) ||
                   str.Equals("True", StringComparison.OrdinalIgnoreCase) ||
                   str.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                   str == "1";
        }

        // Last resort fallback
        try { return Convert.ToInt32(value) != 0; }
        catch { return false; }
    }

    /// <summary>
    /// Convert.ToDateTime returns the stored value with no time-zone conversion here, so
    /// date_modified comes back in the database's local time.
    /// </summary>
    private static DateTime? GetNullableDateTime(DbDataReader reader, int ordinal)
    {
        if (ordinal < 0) return null;
        return reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal));
    }

    /// <summary>
    /// Holds one column position per CustomerItem field for a single reader, with -1 marking a
    /// column that reader does not have. The fields are public and mutable so that CacheOrdinals
    /// can fill them in an object initializer.
    /// </summary>
    private sealed class CustomerOrdinals
    {
        public int CustomerId, Barcode, Grade, Notes, Comments, Status;
        public int Custom1, Custom2, Inactive, DateModified;
        public int Surname, GivenNames, Position, Company, Salutation;
        public int Account, OpenedId, OwnerId, Limit, Days, FromEOM;
        public int Addr1, Addr2, Addr3, Suburb, State, Postcode, Country;
        public int Phone, Fax, Mobile, Email, Abn, Overseas, External;
        public int DateCreated, IsBarcodePrinted, DocumentDeliveryType;
        public int GroupEmailExclusionId, DefaultDeliveryAddress;
    }
}
