/*
 * Checks customer transaction lookups against one database built from Sql, reading customer 7
 * only, so no test writes rows and each expected value can be traced by hand. The service call is
 * checked per transaction type for counts and paging flags. The helper's all-types result is
 * checked for what is owing, which document each payment belongs to, and how items are described.
 * The helper's paged call is checked for newest-first invoice pages and the cursor it returns.
 */
#nullable enable
using System;
using System.Linq;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Shares the connection manager's collection: those tests reset every managed connection.
    [Collection("OleDbConnections")]
    public class TransactionLookupTests
    {
        // Customer 7's history; customer 8's rows must never show. Dockets: 1 sale, 2/8/9 invoices,
        // 3 payment and 4 discount on invoice 2, 5 payment on layby 1, 6 payment on sales order 1.
        const string Sql = @"
            INSERT INTO Stock (stock_id, description, goods_tax, sell) VALUES (5, 'Widget', 'GST', 11), (6, 'Gadget', 'FRE', 22);
            INSERT INTO Docket (Docket_Id, Docket_Date, Customer_Id, ""Transaction"", Original_Id, Total_Inc, Discount) VALUES
              (1, '2024-01-01 10:00:00', 7, 'SA', 0, 33, 0), (2, '2024-01-02 10:00:00', 7, 'IV', 0, 100, 0),
              (3, '2024-01-03 10:00:00', 7, 'IP', 2, 60, 0), (4, '2024-01-04 10:00:00', 7, 'ID', 2, 0, 10),
              (5, '2024-01-05 10:00:00', 7, 'LP', 1, 20, 0), (6, '2024-01-06 10:00:00', 7, 'SP', 1, 5, 0),
              (7, '2024-01-07 10:00:00', 8, 'IV', 0, 50, 0), (8, '2024-01-08 10:00:00', 7, 'IV', 0, 40, 0),
              (9, '2024-01-09 10:00:00', 7, 'IV', 0, 25, 0);
            INSERT INTO DocketLine (Line_Id, Docket_Id, Stock_Id, Quantity, Sell_Ex, Sell_Inc) VALUES
              (1, 1, 5, 3, 10, 11), (2, 2, 6, 1, 20, 22), (3, 7, 5, 1, 10, 11);
            INSERT INTO DocketDesc VALUES (2, 'Gift wrapped gadget');
            INSERT INTO Payments (Payment_Id, Docket_Id, Docket_Date, PaymentType, Amount) VALUES
              (1, 2, '2024-01-02 10:00:00', 'Account', 100), (2, 5, '2024-01-05 10:00:00', 'Cash', 15),
              (3, 5, '2024-01-05 10:00:00', 'EFTPOS', 5), (4, 6, '2024-01-06 10:00:00', 'Cash', 5),
              (5, 7, '2024-01-07 10:00:00', 'Account', 50);
            INSERT INTO Layby (Layby_Id, Layby_Date, Customer_Id, Total_Inc, Closed) VALUES (1, '2024-01-01 09:00:00', 7, 50, 0);
            INSERT INTO SalesOrder (SalesOrder_Id, SalesOrder_Date, Customer_Id, ""Transaction"", Status, Total_Inc) VALUES
              (1, '2024-01-01 09:00:00', 7, 'SO', 0, 30), (2, '2024-01-02 09:00:00', 7, 'QU', 3, 12), (3, '2024-01-02 09:00:00', 8, 'SO', 0, 9);
            INSERT INTO SpecialOrder VALUES (1, 7, 5, 2, '2024-01-03 09:00:00', 2), (2, 8, 5, 1, '2024-01-03 09:00:00', 0);";

        /// <summary>
        /// The static initializer runs once: it creates the temp database with Sql and registers a
        /// shopfront for its folder, so every test queries the same data through this id.
        /// </summary>
        static readonly string Shop = TestDb.Shopfront(TestDb.Create(Sql));

        /// <summary>
        /// Counts come from customer 7's rows in Sql. Invoice 3 is dockets 2, 8 and 9, since docket
        /// 7 is customer 8's. Ivpay 2 is dockets 3 and 4. Lbpay 2 is docket 5's Cash and EFTPOS
        /// rows. Soquote 2 is orders 1 and 2. Purchase 2 is dockets 1 and 2, which have lines.
        /// </summary>
        [Theory]
        [InlineData("purchase", 2)]
        [InlineData("credit", 1)]
        [InlineData("invoice", 3)]
        [InlineData("ivpay", 2)]
        [InlineData("layby", 1)]
        [InlineData("lbpay", 2)]
        [InlineData("cso", 1)]
        [InlineData("soquote", 2)]
        [InlineData("sopay", 1)]
        public void EachTypeListsTheCustomersRows(string type, int count)
        {
            // The type is sent upper-cased, and PageSize 50 exceeds every count here, so HasMore
            // is expected false for each type.
            var response = TransactionService.Instance.GetCustomerTransactionsAsync(Shop, "device",
                new TransactionRequest { CustomerId = 7, TransactionType = type.ToUpperInvariant(), PageSize = 50 });
            Assert.True(response.Success, response.Message);
            Assert.Equal((count, false), (response.Count, response.HasMore));
        }

        [Fact]
        public void DocumentsShowWhatIsStillOwing()
        {
            // Invoices are expected with the highest number first; invoices 9 and 8 have no
            // payments, so they owe their full totals of 25 and 40.
            var data = TransactionDbHelper.GetCustomerTransactionsAll(Shop, 7, default);
            // invoice 2: 100 less payment 60 and discount 10
            Assert.Equal(new[] { (9, 25.0), (8, 40.0), (2, 30.0) }, data.Invoices!.Select(i => (i.InvoiceNo, i.AmountOwing)));
            // Layby 1 totals 50 and docket 5's two payments come to 15 + 5 = 20, leaving 30 owing;
            // LastPayment is docket 5's date.
            var layby = Assert.Single(data.Laybys!);
            Assert.Equal((50.0, 30.0, new DateTime(2024, 1, 5, 10, 0, 0)), (layby.Total, layby.AmountOwing, layby.LastPayment!.Value));
            // Quote 2 has status 3, shown as Active, and nothing paid, so it owes its 12. Order 1
            // has status 0, shown as Pending, and owes 30 less docket 6's payment of 5, which is
            // 25. Customer 8's order 3 is left out.
            Assert.Equal(new[] { (2, "QU", "Active", 12.0), (1, "SO", "Pending", 25.0) },
                data.SoQuote!.Select(s => (s.SalesOrderNo, s.Type!, s.Status!, s.Owing)));
        }

        [Fact]
        public void PaymentsNameTheDocumentTheyPay()
        {
            var data = TransactionDbHelper.GetCustomerTransactionsAll(Shop, 7, default);
            // Dockets 3 and 4 both point at invoice 2 through Original_Id. The ID docket carries
            // its 10 as Discount with nothing paid, and the IP docket carries 60 paid.
            Assert.Equal(new[] { (4, 2, "ID", 10.0, 0.0), (3, 2, "IP", 0.0, 60.0) },
                data.IvPay!.Select(p => (p.PaymentNo, p.InvoiceNo, p.Trn!, p.Discount, p.AmountPaid)));
            // Each Payments row on docket 5 is its own layby payment; the expected order puts the
            // EFTPOS row (id 3) before the Cash row (id 2).
            Assert.Equal(new[] { (1, 5, "EFTPOS", 5.0), (1, 5, "Cash", 15.0) },
                data.LbPay!.Select(p => (p.LaybyNo, p.PaymentNo, p.PaymentType!, p.AmountPaid)));
            Assert.Equal((1, 6, "Cash", 5.0), data.SoPay!.Select(p => (p.SalesOrderNo, p.PaymentNo, p.PaymentType!, p.AmountPaid)).Single());
            // The single credit is docket 2's Account payment of 100, with the docket id as Source
            // and IV as type; docket 7's Account row is customer 8's.
            Assert.Equal((2, "IV", 100.0), data.Credit!.Select(c => (c.Source, c.CreditType!, c.Amount)).Single());
        }

        [Fact]
        public void PurchasesAndSpecialOrdersDescribeTheirItems()
        {
            var data = TransactionDbHelper.GetCustomerTransactionsAll(Shop, 7, default);
            // Docket 2's product is the DocketDesc text instead of the stock name Gadget, while
            // docket 1 keeps Widget. Price and PriceInc come from Sell_Ex and Sell_Inc, and
            // GoodsTax from the stock row.
            Assert.Equal(new[] { (2, "Gift wrapped gadget", 20.0, 22.0, "FRE"), (1, "Widget", 10.0, 11.0, "GST") },
                data.Purchases!.Select(p => (p.DocketId, p.Product, p.Price, p.PriceInc, p.GoodsTax!)));
            var cso = Assert.Single(data.Cso!);
            // Special order 1 is expected to read as BackOrder for quantity 2 of stock 5, with
            // Sell 11 taken from the Widget row.
            Assert.Equal(("Widget", 11.0, 2.0, "BackOrder", 5), (cso.Product, cso.Sell, cso.Qty, cso.Status, cso.StockId));
        }

        [Theory]
        [InlineData(2, null, "9,8", true, 8)]
        [InlineData(2, 8, "2", false, null)]      // the last page
        [InlineData(3, null, "9,8,2", false, null)] // a page exactly as long as what is left
        public void InvoicesArePagedNewestFirst(int pageSize, int? lastId, string ids, bool hasMore, int? next)
        {
            // Invoices 9, 8 and 2 are paged by descending id. Size 2 gives 9,8 with cursor 8, and
            // lastId 8 then gives 2 with no cursor. Size 3 takes all three, with HasMore false
            // because nothing is left.
            var (data, more, cursor) = TransactionDbHelper.GetCustomerTransactionsPaginated(Shop, 7, "invoice", pageSize, lastId, default);
            Assert.Equal((ids, hasMore, next), (string.Join(",", data.Invoices!.Select(i => i.Id)), more, cursor));
            // Only the list for the requested type is filled; the other lists stay null.
            Assert.Null(data.Purchases);
        }
    }
}
