#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Db;
using Brimevan.Rm.MobileHub.Service.Db.Entities;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;
using Brimevan.Rm.MobileHub.Service.Model;
using Microsoft.Data.Sqlite;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Invoices, sales orders, quotes and laybys through WriteTransactionService as the controller calls it
    // (over HTTP they are refused until the licence is activated). Stock: plain items 42 and 43 (tax G, 10%,
    // GP on cost inc), package 50, serial-tracked 60 with unit SN-001, GST-free 70 (tax F, type 0).
    public class WriteTransactionJobTests
    {
        const string Sql = @"INSERT INTO System VALUES ('version', '12.5'); INSERT INTO Customer (customer_id) VALUES (7);
            INSERT INTO TaxCodes (tax_id, code, percentage, tax_type) VALUES (1, 'G', 10, 2), (2, 'F', 0, 0);
            INSERT INTO Stock (stock_id, quantity, salesorder_qty, package, track_serial, Bonus) VALUES (42, 10, 0, 0, 0, 0.5),
              (43, 20, 0, 0, 0, 0), (50, 5, 0, -1, 0, 1), (60, 3, 0, 0, -1, 0), (70, 30, 0, 0, 0, 0);
            INSERT INTO SerialAudit VALUES (1, 'SN-001', '1899-12-30', '2024-01-01'); INSERT INTO Staff (staff_id, Commission) VALUES (1, 10);
            INSERT INTO SerialAuditTrail VALUES (1, 60, 1, 0, 'GR', 1, 1, '2024-01-01', 1);";

        const string Widgets = @"'customerId':7,'staffId':1,'totalInc':22,'lines':[{'stockId':42,'quantity':2,'costEx':6,
            'costInc':6.6,'sellEx':10,'sellInc':11,'salesTax':'G','description':'Blue'}],'deliveryAddress':{'addr1':'1 Main','attention':'Jan'}";

        readonly string _db;
        readonly string _shop;

        public WriteTransactionJobTests() => _shop = TestDb.Shopfront(_db = TestDb.Create(Sql));

        // The camelCase body (written with ' for ") as the host reads it, then the call the controller makes.
        static (bool Success, string? Message, int Id) Run(string job, string shop, string json)
        {
            T Body<T>() => JsonSerializer.Deserialize<T>(json.Replace('\'', '"'), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var service = WriteTransactionService.Instance;
            if (job == "invoice") return service.CreateInvoice(shop, "till", Body<CreateInvoiceRequest>()) is var i ? (i.Success, i.Message, i.DocketId) : default;
            if (job == "layby") return service.CreateLayby(shop, "till", Body<CreateLaybyRequest>()) is var l ? (l.Success, l.Message, l.LaybyId) : default;
            var request = Body<CreateSalesOrderRequest>();
            request.TransactionType = job == "quote" ? "QU" : "SO";
            return service.CreateSalesOrder(shop, "till", request) is var o ? (o.Success, o.Message, o.SalesOrderId) : default;
        }

        // Rows as "a|b;c|d", numbers in invariant text.
        internal static string Rows(string db, string sql)
        {
            using var conn = new SqliteConnection("Data Source=" + db);
            conn.Open();
            using var r = new SqliteCommand(sql, conn).ExecuteReader();
            var rows = new List<string>();
            while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture))));
            return string.Join(";", rows);
        }

        internal static string Count(params string[] tables) => "SELECT " + string.Join(" + ", tables.Select(t => $"(SELECT COUNT(*) FROM {t})"));

        // Header, line, description, address, payment (invoices only), e-mail audit, stock audit and movement:
        // an invoice or layby sells the stock, a sales order reserves it (on hand down, on order up), a quote
        // moves nothing.
        [Theory]
        [InlineData("invoice", "Docket", "7|IV|22", "1|Account|22|B", "1|SA|-2", "8|0")]
        [InlineData("salesorder", "SalesOrder", "7|SO|22", "", "1|TS|-2", "8|2")]
        [InlineData("quote", "SalesOrder", "7|QU|22", "", "", "10|0")]
        [InlineData("layby", "Layby", "7|LB|22", "", "1|TL|-2", "8|0")]
        public void EachJobWritesItsTransactionAndMovesStock(string job, string table, string header, string payment, string audit, string stock)
        {
            var r = Run(job, _shop, "{" + Widgets + @",'drawer':'B','emailAudit':{'subject':'Hi'}}");
            Assert.Equal((true, 1), (r.Success, r.Id));
            Assert.Equal(header, Rows(_db, $"SELECT Customer_Id, [Transaction], Total_Inc FROM {table}"));
            Assert.Equal("1|42|11|2", Rows(_db, $"SELECT Line_Id, Stock_Id, Sell_Inc, Quantity FROM {table}Line"));
            Assert.Equal("1|Blue", Rows(_db, $"SELECT * FROM {table}Desc"));
            Assert.Equal("1|1 Main|Jan", Rows(_db, $"SELECT Line_Id, Addr1, Attention FROM {table}Address"));
            Assert.Equal(payment, Rows(_db, "SELECT Docket_Id, PaymentType, Amount, Drawer FROM Payments"));
            Assert.Equal(header.Substring(2, 2) + "|1|7", Rows(_db, "SELECT Transaction_Type, Transaction_Id, Contact_Id FROM AuditEmailTransactions"));
            Assert.Equal(audit, Rows(_db, "SELECT source_id, tran_type, movement FROM Audit"));
            Assert.Equal(stock, Rows(_db, "SELECT quantity, salesorder_qty FROM Stock WHERE stock_id = 42"));
        }

        // Customer 0 (with a line), then a known customer with no lines.
        [Theory]
        [InlineData("invoice", "At least one line item or package is required")]
        [InlineData("salesorder", "At least one line item is required")]
        [InlineData("quote", "At least one line item is required")]
        [InlineData("layby", "At least one line item or package is required")]
        public void MistakesAreRefusedBeforeAnythingIsWritten(string job, string noLines)
        {
            var r = Run(job, _shop, "{'customerId':0,'lines':[{'stockId':42,'quantity':1}]}");
            Assert.Equal((false, "Customer ID is required"), (r.Success, r.Message));
            r = Run(job, _shop, "{'customerId':7,'lines':[]}");
            Assert.Equal((false, noLines), (r.Success, r.Message));
            Assert.Equal("0", Rows(_db, Count("Docket", "SalesOrder", "Layby")));
        }

        // Discount 2 is below the lines' GP (3.4 + 2), so it is shared by GP; 13 is not, so by revenue (22 and
        // 4 of 26). Sell ex keeps the printed ex/inc ratio; GP takes cost inc for tax G, cost ex for tax F
        // (type 0). Commission is 10% of the docket's GP; the bonus 0.5 a widget.
        [Theory]
        [InlineData(2, "10.3704|9.4276|2.8276;3.2593|3.2593|1.2593")]
        [InlineData(13, "5.5|5|-1.6;2|2|0")]
        public void DiscountIsSharedByGpOrRevenueAndGpFollowsTheTaxType(int discount, string lines)
        {
            Assert.True(Run("invoice", _shop, @"{'customerId':7,'staffId':1,'gp':4,'discount':" + discount + @",'lines':[
                {'stockId':42,'quantity':2,'costEx':6,'costInc':6.6,'sellEx':10,'sellInc':11,'salesTax':'G'},
                {'stockId':70,'quantity':1,'costEx':2,'costInc':2,'sellEx':4,'sellInc':4,'salesTax':'F'}]}").Success);
            Assert.Equal(lines, Rows(_db, "SELECT Sell_Inc, Sell_Ex, Gp FROM DocketLine ORDER BY Line_Id"));
            Assert.Equal("0.4|1", Rows(_db, "SELECT Commission, Bonus FROM Docket"));
        }

        // Components are lines of their package (Min_Line..Max_Line) that move stock and audit as package sales
        // (PS); the package only audits (SA). A layby reserves the component ids before writing them; a sales
        // order holds the package as the components' parent line and reserves it.
        [Fact]
        public void PackagesGroupTheirComponentLines()
        {
            const string body = @"{'customerId':7,'lines':[{'stockId':70,'quantity':1}],'packages':[{'packageId':50,'quantity':1,
                'description':'Bundle','componentLines':[{'stockId':42,'quantity':1},{'stockId':43,'quantity':2}]}]}";
            Assert.True(Run("invoice", _shop, body).Success);
            Assert.Equal("1|2|3|50", Rows(_db, "SELECT Line_Id, Min_Line, Max_Line, Package_Id FROM DocketPackages"));
            Assert.Equal("2|42|50;3|43|50", Rows(_db, "SELECT Line_Id, Stock_Id, Package_Id FROM DocketLine WHERE Package_Id > 0"));
            Assert.Equal("SA|70|-1;PS|42|-1;PS|43|-2;SA|50|-1", Rows(_db, "SELECT tran_type, stock_id, movement FROM Audit"));
            Assert.Equal("9;18;5", Rows(_db, "SELECT quantity FROM Stock WHERE stock_id IN (42, 43, 50) ORDER BY stock_id"));

            Assert.True(Run("layby", _shop, body).Success);
            Assert.Equal("1|2|3|50", Rows(_db, "SELECT Line_Id, Min_Line, Max_Line, Package_Id FROM LaybyPackages"));

            Assert.True(Run("salesorder", _shop, @"{'customerId':7,'lines':[{'stockId':50,'quantity':1,'isPackage':true,
                'components':[{'stockId':42,'quantity':1},{'stockId':43,'quantity':2}]}]}").Success);
            Assert.Equal("1|50|0|-1;2|42|1|0;3|43|1|0", Rows(_db, "SELECT Line_Id, Stock_Id, ParentLine_Id, Package FROM SalesOrderLine"));
            Assert.Equal("7|1;14|2;5|1", Rows(_db, "SELECT quantity, salesorder_qty FROM Stock WHERE stock_id IN (42, 43, 50) ORDER BY stock_id"));
        }

        // A known unit moves once; a new number makes a unit with a placeholder row; a number typed over a unit
        // makes a new unit linked to it (an invoice writes only that row). A quote commits none.
        [Theory]
        [InlineData("invoice", "'SN-001','serialaudit_id':1", "SN-001", "1|0|IV|1")]
        [InlineData("invoice", "'SN-NEW'", "SN-001,SN-NEW", "2|0|IV|0;2|0|IV|1")]
        [InlineData("invoice", "'SN-FIX','serialaudit_id':1", "SN-001,SN-FIX", "2|1|IV|1")]
        [InlineData("layby", "'SN-FIX','serialaudit_id':1", "SN-001,SN-FIX", "1|0|LB|-1;2|1|LB|1")]
        [InlineData("quote", "'SN-001','serialaudit_id':1", "SN-001", "")]
        public void SerialNumbersAreCommittedWithTheirLine(string job, string serial, string numbers, string trail)
        {
            Assert.True(Run(job, _shop, @"{'customerId':7,'lines':[{'stockId':60,'quantity':1,'serialNumbers':[{'number':" + serial + "}]}]}").Success);
            Assert.Equal(numbers, Rows(_db, "SELECT group_concat(number) FROM (SELECT number FROM SerialAudit ORDER BY serialaudit_id)"));
            Assert.Equal(trail, Rows(_db, "SELECT serialaudit_id, original_id, type, movement FROM SerialAuditTrail WHERE trail_id > 1 AND type_line_id = 1"));
        }

        // Components that also stand among the invoice's lines are saved and priced once, under their package: the
        // discount 1 is shared by the line's and the package's GP (2 each) alone.
        [Fact]
        public void ComponentsAmongTheLinesAreSavedAndDiscountedOnceUnderTheirPackage()
        {
            DocketLine Line(double stockId, double packageId) => new() { Stock_Id = stockId, Package_Id = packageId, Quantity = 1, Sales_Tax = "F",
                Cost_Ex = 2, Cost_Inc = 2, Print_Ex = 4, Print_Inc = 4, Sell_Ex = 4, Sell_Inc = 4, Gp = 2 };
            var component = Line(42, 50);
            var package = new DocketPackages { Package_Id = 50, Quantity = 1, Sales_Tax = "F", Cost_Ex = 2, Cost_Inc = 2, Print_Ex = 4, Print_Inc = 4, Gp = 2,
                DocketLines = { component } };
            var invoice = new Docket { Customer_Id = 7, Docket_Date = DateTime.Now, Discount = 1, DocketLines = { Line(70, 0), component }, PackageLines = { package } };
            Assert.True(WriteTransactionDbHelper.SaveInvoice(_shop, invoice).Success);
            Assert.Equal("70|3.5;42|3.5", Rows(_db, "SELECT Stock_Id, Sell_Inc FROM DocketLine ORDER BY Line_Id"));
            Assert.Equal("3.5", Rows(_db, "SELECT Sell_Inc FROM DocketPackages"));
        }

        // Money is written the same on a machine whose culture writes a decimal comma.
        [Fact]
        public void MoneyIsStoredTheSameUnderACommaDecimalCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(Run("invoice", _shop, "{" + Widgets + "}").Success);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal("22|11|22", Rows(_db, "SELECT Total_Inc, Sell_Inc, Amount FROM Docket, DocketLine, Payments"));
        }

        // An unknown stock id fails its stock update and the whole save rolls back, serial numbers included.
        // A quote moves no stock, so nothing catches it.
        [Theory]
        [InlineData("invoice", false)]
        [InlineData("salesorder", false)]
        [InlineData("layby", false)]
        [InlineData("quote", true)]
        public void AnUnknownStockIdRollsBackTheWholeSave(string job, bool saved)
        {
            var r = Run(job, _shop, @"{'customerId':7,'lines':[{'stockId':60,'quantity':1,'serialNumbers':[{'number':'SN-NEW'}]},
                {'stockId':42,'quantity':1,'description':'Widget'},{'stockId':999,'quantity':1}]}");
            Assert.Equal(saved, r.Success);
            if (saved) return;
            Assert.Contains("Could not save record: Update Stock", r.Message);
            Assert.Equal("0", Rows(_db, Count("Docket", "DocketLine", "DocketDesc", "Payments", "SalesOrder", "SalesOrderLine", "Layby", "LaybyLine",
                "Audit", "SerialAudit WHERE serialaudit_id > 1", "SerialAuditTrail WHERE trail_id > 1")));
            Assert.Equal("10|0;3|0", Rows(_db, "SELECT quantity, salesorder_qty FROM Stock WHERE stock_id IN (42, 60) ORDER BY stock_id"));
        }

        // The address's last three columns are left out only for a version of 11 or lower; a blank or
        // unreadable version writes them, in the statement and its values alike.
        [Theory]
        [InlineData("NULL", "Jan")]
        [InlineData("'11'", "")]
        public void DeliveryAddressColumnsFollowTheShopfrontVersion(string version, string attention)
        {
            var db = TestDb.Create(Sql + "UPDATE System SET sysvalue = " + version + ";");
            Assert.True(Run("invoice", TestDb.Shopfront(db), "{" + Widgets + "}").Success);
            Assert.Equal("1 Main|" + attention, Rows(db, "SELECT Addr1, Attention FROM DocketAddress"));
        }
    }

    // Over HTTP the four writes are refused while the licence is not activated (a fresh install).
    [Collection("Licensing")]
    public class WriteTransactionHttpTests
    {
        [Fact]
        public async Task TheFourWritesAreRefusedInReadOnlyMode()
        {
            var root = LicenseManager.GetDefaultRootPath();
            File.Delete(Path.Combine(root, "license.json"));
            new LicenseManager(root, "").EnsureTrialInitialized(); // as the hub's first start does
            var db = TestDb.Create();
            var device = new PairedDeviceConfig { ApiKey = Guid.NewGuid().ToString(), IsEnabled = true };
            lock (AppConfig.Instance.PairedDevices) AppConfig.Instance.PairedDevices.Add(device);
            var api = TestHost.Start();
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri(api + $"shopfronts/{TestDb.Shopfront(db)}/transactions/") };
                http.DefaultRequestHeaders.Add("X-Api-Key", device.ApiKey);
                const string body = "{\"customerId\":7,\"lines\":[{\"stockId\":42,\"quantity\":1}]}";
                foreach (var (route, name) in new[] { ("invoice", "Transaction"), ("salesorder", "Sales Order"), ("quote", "Quote"), ("layby", "Layby") })
                {
                    await Task.Delay(600); // one write a device each 500 ms
                    var response = await http.PostAsync(route, new StringContent(body, Encoding.UTF8, "application/json"));
                    Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
                    Assert.Contains(name + " creation is disabled in read-only mode", await response.Content.ReadAsStringAsync());
                }
                Assert.Equal("0", WriteTransactionJobTests.Rows(db, WriteTransactionJobTests.Count("Docket", "SalesOrder", "Layby")));
            }
            finally
            {
                WebHostRunner.Stop();
                lock (AppConfig.Instance.PairedDevices) AppConfig.Instance.PairedDevices.Remove(device);
                File.Delete(Path.Combine(root, "license.json"));
            }
        }
    }
}
