#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Brimevan.Rm.MobileHub.Service.Db;
using Brimevan.Rm.MobileHub.Service.Db.Entities;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The hub's own database helpers on a recent.mdb made from stubs/rm/schema.sql, run through the
    // OleDb stand-in (Jet SQL rewritten for SQLite, values converted as Jet does).
    [Collection("OleDbConnections")]
    public class OleDbStandInTests
    {
        const string Shop = @"
            INSERT INTO Departments VALUES (1, 'Hardware');
            INSERT INTO Supplier VALUES (7, 'Acme');
            INSERT INTO CategoryValues VALUES (30, 'Hammers');
            INSERT INTO CategorisedStock VALUES (10, 30, 3);
            INSERT INTO Stock (stock_id, Barcode, description, dept_id, supplier_id, cost, sell, inactive, quantity, date_modified) VALUES
              (10, 'B10', 'Claw hammer', 1, 7, 5.5, 12.95, 0, 4, '2024-01-02 09:00:00'),
              (11, 'B11', 'Nails', 1, NULL, 0.1, 0.5, -1, 100, '2024-01-03 09:00:00'),
              (12, 'B12', 'Saw', NULL, NULL, 8, 20, 0, 1, '2024-01-04 09:00:00');
            INSERT INTO Audit (audit_id, audit_date, tran_type, stock_id, movement) VALUES
              (1, '2024-02-01 10:00:00', 'SA', 10, -1), (2, '2024-03-05 11:30:00', 'sa', 10, -1);
            INSERT INTO Promotions VALUES (1, 'Spring', '2000-01-01 00:00:00', '2999-12-31 00:00:00', 0, 10, -1, '2024-01-01 00:00:00');
            INSERT INTO Promotion_Items VALUES (1, 1, 11, -1, '2024-01-01 00:00:00'), (2, 1, 12, 0, '2024-01-01 00:00:00');";

        [Fact]
        public void StockPagesComeInCursorOrderWithJoinedNamesJetTypesAndPromotions()
        {
            var shop = TestDb.Shopfront(TestDb.Create(Shop));

            var (total, page) = StockDbHelper.GetStockFullSyncAsync(shop, null, 2);

            Assert.Equal(3, total);
            Assert.NotNull(page);
            Assert.Equal(new[] { 10, 11 }, page.Select(s => s.StockId));
            var hammer = page[0];
            Assert.Equal(("Hardware", "Acme", "Hammers", 12.95), (hammer.DeptName, hammer.Supplier, hammer.Cat3, hammer.Sell));
            Assert.Equal(new DateTime(2024, 1, 2, 9, 0, 0), hammer.DateModified);
            // MAX(audit_date) of the 'SA' rows, whatever their case.
            Assert.Equal("2024-03-05T11:30:00", hammer.LastSaleDate);
            Assert.True(page[1].Inactive);
            // Promotion_Items.status = True matches Jet's -1; Now() lies inside the promotion.
            Assert.Equal((false, true), (hammer.IsOnPromotion, page[1].IsOnPromotion));

            var (_, next) = StockDbHelper.GetStockFullSyncAsync(shop, 11, 2);
            Assert.Equal(12, Assert.Single(next!).StockId);
            Assert.False(next![0].IsOnPromotion);
        }

        [Fact]
        public void StockUpdateCountsMissingRowsUpsertsPricingAndShowsInTheDelta()
        {
            var shop = TestDb.Shopfront(TestDb.Create(Shop));
            var since = DateTime.UtcNow.AddMinutes(-1);
            var rules = new PricingRules { DefaultRule = 2, DefaultValue = 15 };

            var result = StockDbHelper.UpdateStockAsync(shop, new List<(int, string?, double?, string?, string?, string?, DateTime?, PricingRules?)>
            {
                (10, "Big hammer", 14.5, null, null, "Long text", null, rules),
                (99, "Nobody", 1, null, null, null, null, null),
            });

            Assert.Equal((1, 1, 0), result);
            var (count, changed) = StockDbHelper.GetStockDeltaSyncAsync(shop, since);
            var hammer = Assert.Single(changed!);
            Assert.Equal((1, 10, "Big hammer", 14.5), (count, hammer.StockId, hammer.Description, hammer.Sell));
            Assert.Equal((2, 15.0), (hammer.PricingRules!.DefaultRule, hammer.PricingRules.DefaultValue));
            Assert.True(hammer.DateModified > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void CustomersGetAutonumbersDuplicatesAreReportedAndTheRestCommits()
        {
            var shop = TestDb.Shopfront(TestDb.Create());

            var (ok, errors, ids, errorRows) = CustomerDbHelper.CreateCustomersAsync(shop,
                new List<(int?, string?, string?, string?, int?, string?, string?, string?, bool?, string?, string?, string?, string?, string?, bool?, string?, string?, string?, string?, string?, string?, string?, string?, string?, string?, string?, bool?, int?, int?, bool?, int?, double?, bool?, int?, int?)>
                {
                    (5, null, "Adams", null, null, null, null, null, true, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, 250.0, null, null, null),
                    (5, null, "Baker", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null),
                    (null, null, "Clark", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null),
                });

            Assert.Equal((2, 1), (ok, errors));
            Assert.Equal(new[] { 5, 6 }, ids);
            Assert.StartsWith("Duplicate value", Assert.Single(errorRows).Reason);
            var (total, page) = CustomerDbHelper.GetCustomerFullSyncAsync(shop, null, 1, true);
            Assert.Equal(2, total);
            var adams = Assert.Single(page);
            Assert.Equal(("Adams", true, 250.0, false), (adams.Surname, adams.Status, adams.Limit, adams.Account));
            Assert.Equal(new[] { 5, 6 }, CustomerDbHelper.GetCustomerDeltaSyncAsync(shop, DateTime.UtcNow.AddMinutes(-1), false).Items.Select(c => c.CustomerId));
        }

        [Fact]
        public void NextTableIdIsOneOnAnEmptyTableAndCountsTheTransactionsOwnRows()
        {
            var db = TestDb.Create("INSERT INTO Docket (Docket_Id, Docket_Date) VALUES (41, '2024-02-01 10:00:00');");
            using var managed = OleDbConnectionManager.OpenConnection(db, null, default);
            using var tx = managed.Connection.BeginTransaction(IsolationLevel.ReadCommitted);
            using var command = managed.Connection.CreateCommand();
            command.Transaction = tx;

            Assert.Equal(1, WriteTransactionDbHelper.NextTableId(RmTableTypes.Payments, command));
            var docket = new Docket { Docket_Id = WriteTransactionDbHelper.NextTableId(RmTableTypes.Docket, command), Docket_Date = DateTime.Now, Total_Inc = 25.9m, Archive = true };
            docket.AddSqlInsertParameters(command);
            Assert.Equal(1, command.ExecuteNonQuery());

            Assert.Equal((42, 43), (docket.Docket_Id, WriteTransactionDbHelper.NextTableId(RmTableTypes.Docket, command)));
            command.CommandText = "SELECT Total_Inc, Archive FROM Docket WHERE Docket_Id = 42";
            using var reader = command.ExecuteReader();
            Assert.True(reader.Read());
            Assert.Equal(25.9m, reader.GetValue(0));
            Assert.Equal(true, reader.GetValue(1));
        }

        [Fact]
        public void AMissingSecurityTableMeansNoGroupsAndStaffBarcodesMatchIgnoringCase()
        {
            var shop = TestDb.Shopfront(TestDb.Create("DROP TABLE Groups; INSERT INTO Staff (staff_id, barcode, given_names, docket_name) VALUES (3, 'ABC', 'Ann', 'Annie');"));

            Assert.Empty(SecurityDbHelper.GetGroupsAsync(shop));
            Assert.Equal(3, SecurityDbHelper.GetStaffByBarcodeAsync(shop, "abc")!.StaffId);
        }

        [Fact]
        public void AWrongDatabasePasswordAsksForThePassword()
        {
            var folder = System.IO.Path.GetDirectoryName(TestDb.Create("CREATE TABLE DatabasePassword (password VARCHAR(20)); INSERT INTO DatabasePassword VALUES ('Secret');"))!;

            var (success, needsPassword, _) = WriteTransactionDbHelper.TestDatabaseConnection(folder, "secret");
            Assert.Equal((false, true), (success, needsPassword));
            Assert.True(WriteTransactionDbHelper.TestDatabaseConnection(folder, "Secret").success);
        }
    }
}
