/*
 * Tests the customer routes and the service behind them against a freshly seeded SQLite shopfront.
 * Each test builds its own shopfront from Sql, sometimes with extra SQL appended. It then either
 * calls the hosted HTTP routes with a new device key, or calls CustomerService and
 * CustomerDbHelper directly. Afterwards it reads the database with Scalar to see what was
 * committed. Every test instance starts the web host through the _http initializer, and Dispose
 * stops it. The paging and balance theories share two static shopfronts that are built once per
 * test run.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;
using Brimevan.Rm.MobileHub.Service.Model;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The customer jobs as a device calls them; the writes refused over HTTP (read-only licence) are tried
    // through the service the controller calls. The licensing fixture keeps the licence store in a temp folder.
    [Collection("Licensing")]
    public class CustomerJobTests : IDisposable
    {
        // Customer 3 owes 60 on invoice 102 (115.5 less 50 paid and 5.5 discount) and 220 on 105; 5 overpaid 106 by 5.
        const string Sql = @"
            INSERT INTO Customer (customer_id, barcode, surname, email, [limit], date_modified) VALUES
              (3, 'C3', 'Nguyen', 'anh@example.test', 500, '2024-02-01 09:00:00'), (5, 'C5', 'Okafor', NULL, 0, '2024-02-02 09:00:00'),
              (9, 'C9', 'Brennan', NULL, 200, '2024-02-03 09:00:00'), (12, 'C12', 'Tanaka', NULL, NULL, '2024-02-04 09:00:00');
            INSERT INTO CustomerAddress (address_id, customer_id, address_number, addr1) VALUES
              (1, 3, 1, '4 Wharf St'), (2, 3, 2, 'PO Box 77'), (3, 9, 1, '18 Kiln Rd');
            INSERT INTO Docket (Docket_Id, Docket_Date, Customer_Id, ""Transaction"", Original_Id, Total_Inc, Discount) VALUES
              (101, '2024-03-01 10:00:00', 3, 'SA', 0, 77, 0), (102, '2024-03-02 10:00:00', 3, 'IV', 0, 115.5, 0),
              (103, '2024-03-05 10:00:00', 3, 'IP', 102, 50, 0), (104, '2024-03-06 10:00:00', 3, 'ID', 102, 0, 5.5),
              (105, '2024-03-07 10:00:00', 3, 'IV', 0, 220, 0), (106, '2024-03-08 10:00:00', 5, 'IV', 0, 20, 0),
              (107, '2024-03-09 10:00:00', 5, 'IP', 106, 25, 0);";

        /// <summary>
        /// Appending null leaves the seed unchanged, so NewShop() is the plain seed. Extra SQL adds
        /// rows or triggers. The returned id is the one Folder looks up in
        /// AppConfig.Instance.Shopfronts.
        /// </summary>
        static string NewShop(string? extraSql = null) => TestDb.Shopfront(TestDb.Create(Sql + extraSql));
        /// <summary>
        /// Single throws if the id is missing or registered twice, so a test fails early rather
        /// than reading the wrong folder.
        /// </summary>
        static string Folder(string shop) => AppConfig.Instance.Shopfronts.Single(s => s.Id == shop).FolderPath;

        /// <summary>
        /// Opens the shopfront's recent.mdb directly with SQLite, bypassing the service, so
        /// assertions see only what was committed. SQLite integers come back as long, which is why
        /// expected counts are written 4L and 0L. A query that finds no row returns null.
        /// </summary>
        static object? Scalar(string shop, string sql)
        {
            using var conn = new SqliteConnection("Data Source=" + Path.Combine(Folder(shop), "recent.mdb"));
            conn.Open();
            return new SqliteCommand(sql, conn).ExecuteScalar();
        }

        /// <summary>
        /// Each test gets its own instance, so the host is started once per test and addressed at
        /// the base URL that TestHost.Start returns.
        /// </summary>
        readonly HttpClient _http = new HttpClient { BaseAddress = new Uri(TestHost.Start()) };

        /// <summary>
        /// Stops the host after every test so the next instance starts it fresh.
        /// </summary>
        public void Dispose() => WebHostRunner.Stop();

        // Each call as a new device, so the per-device 500 ms limit stays out of the way.
        Task<(HttpStatusCode Status, JsonElement Json)> Call(string path, string? body) => _http.Call(path, body, TestHost.Device().ApiKey);

        // The values at dotted paths ("items.0.addresses"), joined by spaces.
        static string J(JsonElement json, params string[] paths) => string.Join(" ", paths.Select(path =>
            path.Split('.').Aggregate(json, (e, p) => int.TryParse(p, out var i) ? e[i] : e.GetProperty(p)).ToString()));

        // ---- jobs

        [Fact]
        public async Task MetadataIdsPagesAndBalance()
        {
            // The route prefix is built on a new shopfront, so no earlier test's writes are
            // visible.
            var route = $"shopfronts/{NewShop()}/customers";
            var (status, json) = await Call($"{route}/metadata", null);
            // The seed has four customers, 3 to 12, and the checksum 29 is their id sum, 3+5+9+12.
            Assert.Equal((HttpStatusCode.OK, "4 3 12 29"), (status, J(json, "metadata.count", "metadata.minCustomerId", "metadata.maxCustomerId", "metadata.idChecksum")));
            (status, json) = await Call($"{route}/ids", "{\"fromCustomerId\":4,\"toCustomerId\":10}");
            // Of the seeded ids only 5 and 9 lie between 4 and 10.
            Assert.Equal((HttpStatusCode.OK, "[5,9]"), (status, J(json, "customerIds")));
            // A range whose start is above its end is refused with 400 rather than returned empty.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call($"{route}/ids", "{\"fromCustomerId\":10,\"toCustomerId\":4}")).Status);

            (status, json) = await Call(route, "{\"pageSize\":3}");
            // A full page of three gives 3, 5 and 9, with hasMore set and lastCustomerId 9 as the
            // next cursor. Customer 3's second address is the PO box.
            Assert.Equal((HttpStatusCode.OK, "3 9 True 9 PO Box 77"), (status, J(json, "items.0.customerId", "items.2.customerId", "hasMore", "lastCustomerId", "items.0.addresses.1.addr1")));
            (_, json) = await Call(route, "{\"pageSize\":3,\"afterCustomerId\":9,\"includeAddresses\":false}");
            // Only 12 lies after 9, so the page is short and hasMore is false. With addresses
            // turned off the field is JSON null, which J prints as an empty string.
            Assert.Equal("12 False  1", J(json, "items.0.customerId", "hasMore", "items.0.addresses", "itemCount"));

            // Owing is 60 on invoice 102 plus 220 on 105, giving 280; the sale docket 101 is not
            // counted. Remaining credit is the limit of 500 less 280, which is 220.
            Assert.Equal("280 500 220", J((await Call($"{route}/3/balance", null)).Json, "owingAmount", "creditLimit", "remainingCredit"));
            // Customer id 0 is refused with 400 instead of returning a zero balance.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call($"{route}/0/balance", null)).Status);
        }

        // Not activated: the controller refuses both writes and the database is left alone.
        [Fact]
        public async Task UpdateAndCreateAreRefusedInReadOnlyMode()
        {
            // Saving an empty LicenseConfig to the default store, which the collection fixture has
            // moved to a temp folder, leaves the hub unactivated.
            new LicenseStore(LicenseManager.GetDefaultRootPath()).Save(new LicenseConfig());
            var shop = NewShop();
            // The refusal is a 403 with success false in the body, not an empty response.
            var (status, json) = await Call($"shopfronts/{shop}/customers/update", "{\"items\":[{\"customerId\":5,\"surname\":\"Smith\"}]}");
            Assert.Equal((HttpStatusCode.Forbidden, "False"), (status, J(json, "success")));
            Assert.Equal(HttpStatusCode.Forbidden, (await Call($"shopfronts/{shop}/customers/create", "{\"items\":[{\"surname\":\"Smith\"}]}")).Status);
            // Afterwards the row count is still 4 and customer 5's surname is the seeded one, so
            // neither write reached the database.
            Assert.Equal((4L, "Okafor"), (Scalar(shop, "SELECT COUNT(*) FROM Customer"), Scalar(shop, "SELECT surname FROM Customer WHERE customer_id = 5")));
        }

        [Fact]
        public void UpdateChangesTheRowAndItsAddresses()
        {
            // The service is called directly because the HTTP route refuses writes without an
            // activated licence.
            var shop = NewShop();
            var result = CustomerService.Instance.UpdateCustomersAsync(shop, "device", new CustomerUpdateRequest
            {
                Items = { new CustomerUpdateItem { CustomerId = 3, Surname = "Nguyen-Tran", Limit = 750,
                    Addresses = new List<CustomerAddressUpdateItem> { new() { AddressId = 2, AddressNumber = 2, Addr1 = "PO Box 78" } } } }
            });
            // One customer row and one address row were changed.
            Assert.Equal((1, 1), (result.Updated, result.AddressesUpdated));
            // Every column is written: email, left out, is cleared.
            Assert.Equal("Nguyen-Tran 750.0  PO Box 78", Scalar(shop, "SELECT surname || ' ' || [limit] || ' ' || IFNULL(email, '') || ' ' || " +
                "(SELECT addr1 FROM CustomerAddress WHERE address_id = 2) FROM Customer WHERE customer_id = 3"));
        }

        [Fact]
        public void CreateReturnsTheNewIdAndAddsItsAddresses()
        {
            // A fresh shopfront, so the highest existing id is 12.
            var shop = NewShop();
            var result = CustomerService.Instance.CreateCustomersAsync(shop, "device", new CustomerCreateRequest
            {
                Items = { new CustomerCreateItem { Surname = "Smith", Addresses = new List<CustomerAddressCreateItem> { new() { AddressNumber = 1, Addr1 = "1 Main Rd" } } } }
            });
            // With no id given, the new customer gets 13, one above the highest seeded id of 12.
            Assert.Equal((true, 13, 1), (Assert.Single(result.Results).Success, result.Results[0].CustomerId, result.AddressesCreated));
            // The join confirms that the address row was written under the new id 13.
            Assert.Equal("Smith 1 Main Rd", Scalar(shop, "SELECT surname || ' ' || a.addr1 FROM CustomerAddress a JOIN Customer USING (customer_id) WHERE customer_id = 13"));
        }

        // TransactionLookupTests holds the lookup's rules; this is the route as a device calls it.
        [Fact]
        public async Task TransactionsPagedAllAndUnknownType()
        {
            // This is customer 3, who has invoices 102 and 105 plus a payment and a discount
            // against 102.
            var route = $"shopfronts/{NewShop()}/customers/3/transactions";
            var (status, json) = await Call(route, "{\"transaction_type\":\"invoice\",\"page_size\":1}");
            // A page of one returns 105, the later invoice, with its full 220 owing. has_more is
            // set and next_cursor is 105.
            Assert.Equal((HttpStatusCode.OK, "1 105 220 True 105"), (status, J(json, "count", "data.invoices.0.invoice_no", "data.invoices.0.amount_owing", "has_more", "next_cursor")));
            (status, json) = await Call(route, "{}");
            // An empty body asks for every type. Invoice 102 and payment 103 come second in their
            // lists, after the later 105 and 104. Purchases is an empty array rather than missing.
            Assert.Equal((HttpStatusCode.OK, "4 102 103 []"), (status, J(json, "count", "data.invoices.1.invoice_no", "data.ivPay.1.payment_no", "data.purchases")));
            (status, json) = await Call(route, "{\"transaction_type\":\"refund\"}");
            // An unknown transaction type is a 404, and the message lists the accepted types.
            Assert.Equal(HttpStatusCode.NotFound, status);
            Assert.EndsWith("Valid types: purchase, credit, invoice, ivpay, layby, lbpay, cso, soquote, sopay", J(json, "message"));
        }

        // ---- paging

        static readonly string ReadShop = NewShop();

        // The cursor is the last id sent; a full page says more may follow, so an exact fit costs one empty request.
        [Theory]
        [InlineData(2, null, "3,5", true, 5, 2)]
        [InlineData(2, 5, "9,12", true, 12, 2)]
        [InlineData(2, 12, "", false, null, 2)]
        [InlineData(3, 5, "9,12", false, 12, 2)]
        [InlineData(0, null, "3,5,9,12", false, 12, 1)] // no page size: 5000
        public void FullSyncPagesByCursor(int pageSize, int? after, string ids, bool hasMore, int? last, int pages)
        {
            // ReadShop is shared by every case. For example, page size 3 after id 5 returns 9 and
            // 12. That page is short, so hasMore is false and the cursor is 12. TotalPages is 4
            // divided by 3, rounded up, giving 2.
            var page = CustomerService.Instance.GetCustomersAsync(ReadShop, "device", new CustomerLookupRequest { PageSize = pageSize, AfterCustomerId = after });
            // TotalItems is 4 in every case; it counts all customers, not only those after the
            // cursor.
            Assert.Equal((ids, hasMore, last, pages, 4), (string.Join(",", page.Items!.Select(c => c.CustomerId)), page.HasMore, page.LastCustomerId, page.TotalPages, page.TotalItems));
        }

        // ---- balance arithmetic

        // archive.mdb: customer 12 owes 30 on invoice 201 (40 less 10 paid there; the 15 paid in recent.mdb is not
        // matched across files) and customer 3 owes 20 more.
        static readonly string BalanceShop = ArchiveShop();

        /// <summary>
        /// Builds a shopfront with two database files, so a balance can be summed across recent.mdb
        /// and archive.mdb.
        /// </summary>
        static string ArchiveShop()
        {
            // Payment 108 in recent.mdb points at invoice 201, which exists only in the archive.
            var shop = NewShop("INSERT INTO Docket (Docket_Id, Customer_Id, \"Transaction\", Original_Id, Total_Inc) VALUES (108, 12, 'IP', 201, 15);");
            // Creates a separate database from the archive rows and copies it into the shopfront
            // folder under the name archive.mdb.
            File.Copy(TestDb.Create(@"INSERT INTO Docket (Docket_Id, Customer_Id, ""Transaction"", Original_Id, Total_Inc, Discount) VALUES
                (201, 12, 'IV', 0, 40, 0), (202, 12, 'IP', 201, 10, 0), (203, 3, 'IV', 0, 20, 0);"), Path.Combine(Folder(shop), "archive.mdb"));
            return shop;
        }

        /// <summary>
        /// Customer 3 owes 280 in recent.mdb plus 20 in the archive, giving 300, and has 500 less
        /// 300, or 200, available. Customer 5 was invoiced 20 and paid 25, giving -5. Customer 9
        /// has no dockets and keeps the whole 200 limit.
        /// </summary>
        [Theory]
        [InlineData(3, 300, 500, 200)] // payments and discounts come off their invoice
        [InlineData(5, -5, 0, 0)]      // an overpayment lowers the total; no limit leaves nothing available
        [InlineData(9, 0, 200, 200)]
        [InlineData(12, 30, 0, 0)]     // a NULL limit is none
        [InlineData(77, 0, 0, 0)]      // no such customer
        public void BalanceIsInvoicesLessPaymentsAgainstTheLimit(int customerId, double owing, double limit, double available)
        {
            // The helper returns owing, limit and available as one tuple, compared here with the
            // three expected doubles.
            Assert.Equal((owing, limit, available), CustomerDbHelper.GetCustomerOwingBalance(BalanceShop, customerId));
        }

        // ---- update/create counts and failures

        // No such row counts as Missing ("not found"), an id of 0 or less as Skipped; an address is updated only under
        // its own customer (the item's when it names none) and only with an address id.
        [Fact]
        public void UpdateCountsMissingAndSkippedRows()
        {
            // A fresh shopfront, because this test writes.
            var shop = NewShop();
            var result = CustomerService.Instance.UpdateCustomersAsync(shop, "device", new CustomerUpdateRequest
            {
                Items =
                {
                    new CustomerUpdateItem { CustomerId = 3, Surname = "Nguyen", Addresses = new List<CustomerAddressUpdateItem>
                        { new() { AddressId = 1, Addr1 = "5 Wharf St" }, new() { AddressId = 3, Addr1 = "Moved" }, new() { Addr1 = "No id" } } },
                    new CustomerUpdateItem { CustomerId = 44, Surname = "Nobody" }, new CustomerUpdateItem { CustomerId = 45 },
                    new CustomerUpdateItem { CustomerId = 0, Surname = "New" }
                }
            });
            // Customers 44 and 45 are absent, so Missing is 2 even though 45 carries no changes.
            // Id 0 is Skipped. Address 1 belongs to customer 3 and is updated. Address 3 belongs
            // to customer 9, and the last address has no id, so AddressesMissing is 2.
            Assert.Equal((1, 2, 1, 1, 2), (result.Updated, result.Missing, result.Skipped, result.AddressesUpdated, result.AddressesMissing));
            Assert.Equal("Updated 1 customers, 2 not found, 1 skipped, 1 addresses updated, 2 addresses not found", result.Message);
            // Address 3 keeps its seeded line because it belongs to customer 9, not to the item's
            // customer 3.
            Assert.Equal("18 Kiln Rd", Scalar(shop, "SELECT addr1 FROM CustomerAddress WHERE address_id = 3"));
        }

        // One transaction: a row the database refuses undoes the rows before it.
        [Fact]
        public void UpdateThatFailsChangesNothing()
        {
            // The trigger aborts any update that sets the surname to Boom, so the second item
            // fails inside the database.
            var shop = NewShop("CREATE TRIGGER Refuse BEFORE UPDATE ON Customer WHEN NEW.surname = 'Boom' BEGIN SELECT RAISE(ABORT, 'locked'); END;");
            // The failure surfaces to the caller as an exception rather than as a count in the
            // result.
            Assert.ThrowsAny<Exception>(() => CustomerService.Instance.UpdateCustomersAsync(shop, "device", new CustomerUpdateRequest
            {
                Items = { new CustomerUpdateItem { CustomerId = 3, Surname = "Changed" }, new CustomerUpdateItem { CustomerId = 5, Surname = "Boom" } }
            }));
            // Customer 3 was updated first, yet still has its seeded surname, so that earlier
            // write was rolled back.
            Assert.Equal("Nguyen", Scalar(shop, "SELECT surname FROM Customer WHERE customer_id = 3"));
        }

        // A taken id fails that item only; results follow request order, ids list the created ones, and only
        // created customers get their addresses.
        [Fact]
        public void CreateReportsEachItemAndSkipsAddressesOfFailures()
        {
            // A fresh shopfront whose highest id is 12.
            var shop = NewShop();
            // Each item gets its own one-address list so a failed item's address can be told
            // apart.
            List<CustomerAddressCreateItem> Address(string line) => new() { new() { AddressNumber = 1, Addr1 = line } };
            var result = CustomerService.Instance.CreateCustomersAsync(shop, "device", new CustomerCreateRequest
            {
                Items =
                {
                    new CustomerCreateItem { CustomerId = 3, Surname = "Dupe", Addresses = Address("Lost") },
                    new CustomerCreateItem { Surname = "Lee", Addresses = Address("2 Hill St") },
                    new CustomerCreateItem { CustomerId = 40, Barcode = "P40", Surname = "Park", Addresses = Address("3 Park Ave") }
                }
            });
            // The identifier is the barcode when one is given, otherwise the surname. The failed
            // item has no id. The first item without an id gets 13, and the explicit 40 is kept.
            Assert.Equal("Dupe:False: Lee:True:13 P40:True:40", string.Join(" ", result.Results.Select(r => $"{r.CustomerIdentifier}:{r.Success}:{r.CustomerId}")));
            // CustomerIds lists only 13 and 40. The message counts two created, one failed, and
            // the two addresses of the created customers.
            Assert.Equal(("13,40", "Created 2 customers, 1 failed, 2 addresses created"), (string.Join(",", result.CustomerIds), result.Message));
            // Only the duplicate-id item has a failure entry, and its reason starts with Duplicate
            // value.
            Assert.StartsWith("Duplicate value", result.FailureDetails.Single().Reason);
            // Customer 3 keeps its seeded surname, and the Lost address of the failed item was
            // never written.
            Assert.Equal(("Nguyen", 0L), (Scalar(shop, "SELECT surname FROM Customer WHERE customer_id = 3"), Scalar(shop, "SELECT COUNT(*) FROM CustomerAddress WHERE addr1 = 'Lost'")));
        }
    }
}
