/*
 * Checks the hub's stock routes against a shop seeded by Sql with six Stock rows (ids 0 to 5),
 * plus tax codes, a package, serial audits, pricing grades, promotions, dockets and special
 * orders. NewShop builds that database and writes a JPEG as item 1's picture. Tests that change
 * data build their own shop, so the static Shop stays as seeded for the tests that only read.
 * Routes are called over HTTP through the keyed client. Paging, delta, pricing and package rules
 * go straight to StockService.Instance, as do the update and upload, which answer 403 over HTTP.
 * The OleDbConnections collection keeps these tests from running in parallel with other classes in
 * it.
 */
#nullable enable
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The stock jobs as a paired device calls them, on a shop with a plain item (1), a component (2),
    // a package of 1 + 2x2 (3), a serial-tracked drill (4) and a saw priced inc tax on promotion (5).
    [Collection("OleDbConnections")]
    public class StockJobTests : IDisposable
    {
        /// <summary>
        /// Item 0 is a bare row; package -1 marks item 3 and track_serial -1 marks item 4. SN-2 has
        /// a goods receipt and a sale in SerialAuditTrail, SN-1 only the receipt. Promotion 1 runs
        /// from 2000 to 2999, while promotion 2 ended in 2020. Item 1 has an SA docket line (22
        /// each, quantity 2), an IV line (21) and two special orders.
        /// </summary>
        const string Sql = @"
            INSERT INTO TaxCodes (tax_id, code, percentage, tax_type) VALUES (1, 'GST', 10, 0), (2, 'INC', 10, 1);
            INSERT INTO Departments VALUES (1, 'Tools');
            INSERT INTO Stock (stock_id, dept_id, cat1, cat2, cost, sell, goods_tax, sales_tax, package, track_serial, picture_file_name) VALUES
              (0, NULL, NULL, NULL, 0, 0, 'GST', 'GST', 0, 0, NULL), (1, 1, 'Hand', 'Claw', 10, 20, 'GST', 'GST', 0, 0, '1.jpg'),
              (2, NULL, NULL, NULL, 2, 5, 'GST', 'GST', 0, 0, NULL), (3, NULL, NULL, NULL, 0, 0, 'GST', 'GST', -1, 0, NULL),
              (4, NULL, NULL, NULL, 88, 176, 'GST', 'GST', 0, -1, NULL), (5, NULL, NULL, NULL, 11, 33, 'INC', 'INC', 0, 0, NULL);
            INSERT INTO Package VALUES (3, 1, 1, 22), (3, 2, 2, 5.5);
            INSERT INTO SerialAudit (serialaudit_id, number) VALUES (1, 'SN-1'), (2, 'SN-2');
            INSERT INTO SerialAuditTrail (trail_id, stock_id, serialaudit_id, type) VALUES (1, 4, 1, 'GR'), (2, 4, 2, 'GR'), (3, 4, 2, 'SA');
            INSERT INTO Pricing_Stock (stock_id, DefaultRule, RuleA, DefaultValue, ValueA) VALUES (1, 1, 3, 10, 15);
            INSERT INTO Pricing_Categories (Dept_Name, Cat1, Cat2, DefaultRule, DefaultValue) VALUES ('Tools', 'Hand', 'Claw', 4, 50);
            INSERT INTO Pricing_Global (DefaultRule, DefaultValue) VALUES (2, 1);
            INSERT INTO Promotions VALUES (1, 'On', '2000-01-01', '2999-12-31', 0, -10, -1, NULL), (2, 'Over', '2020-01-01', '2020-02-01', 2, 1, -1, NULL);
            INSERT INTO Promotion_Items VALUES (1, 1, 5, -1, NULL), (2, 2, 1, -1, NULL), (3, 1, 3, -1, NULL);
            INSERT INTO Docket (Docket_Id, ""Transaction"") VALUES (1, 'SA'), (2, 'IV');
            INSERT INTO DocketLine (Line_Id, Docket_Id, Stock_Id, Sell_Inc, Quantity) VALUES (1, 1, 1, 22, 2), (2, 2, 1, 21, 1);
            INSERT INTO SpecialOrder (special_id, stock_id, quantity, status) VALUES (1, 1, 1, 0), (2, 1, 5, 4);
            INSERT INTO GlobalSysInfo VALUES ('stock1', 'Colour');";

        /// <summary>
        /// Shared by the tests that only read; any test that writes calls NewShop for a database of
        /// its own.
        /// </summary>
        static readonly string Shop = NewShop();
        readonly HttpClient _http = TestHost.StartKeyed();

        public void Dispose() => WebHostRunner.Stop();

        static string NewShop(string? extraSql = null)
        {
            // extraSql runs after the base rows, so a test's change applies on top of them; a null
            // extraSql concatenates as an empty string.
            var shop = TestDb.Shopfront(TestDb.Create(Sql + extraSql));
            Directory.CreateDirectory(Folder(shop, "Pictures"));
            // The name 1.jpg matches item 1's picture_file_name; a 320-wide picture is wider than
            // the 200-wide thumbnail the tests expect.
            File.WriteAllBytes(Folder(shop, "Pictures", "1.jpg"), Jpeg(320));
            return shop;
        }

        /// <summary>
        /// Resolves the shopfront's folder from AppConfig by id, then appends the given parts;
        /// Single throws unless exactly one shopfront has that id.
        /// </summary>
        static string Folder(string shop, params string[] path) =>
            Path.Combine(new[] { AppConfig.Instance.Shopfronts.Single(s => s.Id == shop).FolderPath }.Concat(path).ToArray());

        static byte[] Jpeg(int width)
        {
            // Height is three quarters of the width, so Jpeg(320) is 320 by 240.
            using var image = new Image<Rgba32>(width, width * 3 / 4);
            var ms = new MemoryStream();
            image.SaveAsJpeg(ms);
            // ToArray copies the whole buffer whatever the stream position, so no rewind is
            // needed.
            return ms.ToArray();
        }

        Task<(HttpStatusCode Status, JsonElement Json)> Call(string shop, string path, string? body = null) => _http.Call($"shopfronts/{shop}/{path}", body);

        // A value by dotted path ("items.3.sell_inc"): strings as they are, anything else as JSON text.
        static string S(JsonElement e, string path)
        {
            // Digit segments index arrays and other segments name properties, so
            // "items.3.sell_inc" reads items[3].sell_inc.
            foreach (var p in path.Split('.')) e = int.TryParse(p, out var i) ? e[i] : e.GetProperty(p);
            // Non-strings come back as raw JSON, so true, numbers and null compare as the strings
            // "true", "6" and "null".
            return e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
        }

        /// <summary>
        /// Joins the stock ids of an HTTP response in response order; the overload below does the
        /// same for a StockLookupResponse from the service.
        /// </summary>
        static string Ids(JsonElement e) => string.Join(",", e.GetProperty("items").EnumerateArray().Select(i => S(i, "stock_id")));
        static string Ids(StockLookupResponse r) => string.Join(",", r.Items!.Select(i => i.StockId));
        /// <summary>
        /// Rounds to six places so computed prices compare exactly: 6 × 1.1 is 6.6000000000000005
        /// as a double and rounds to 6.6.
        /// </summary>
        static double? R(double? v) => v == null ? null : Math.Round(v.Value, 6);
        static StockLookupResponse Sync(string shop, StockLookupRequest request) => StockService.Instance.GetStockAsync(shop, "t", request, "http://x");
        /// <summary>
        /// Runs a full default lookup and picks one item; Single throws if the id is absent.
        /// </summary>
        static StockItem Item(string shop, int id) => Sync(shop, new StockLookupRequest()).Items!.Single(i => i.StockId == id);

        [Fact]
        public async Task SyncComesInTwoPagesThenADeltaBringsTheChangedRow()
        {
            var shop = NewShop();
            // A page size of 4 returns four of the six rows: ids 0 to 3, hasMore true and a cursor
            // of 3. stock1 carries the Colour label from GlobalSysInfo, and the package's second
            // component is item 2 with quantity 2.
            var (status, first) = await Call(shop, "stock", "{\"pageSize\":4}");
            Assert.Equal((HttpStatusCode.OK, "0,1,2,3", "6", "true", "3", "Colour", "2"), (status, Ids(first), S(first, "totalItems"),
                S(first, "hasMore"), S(first, "lastStockId"), S(first, "stock1"), S(first, "items.3.package_components.1.quantity")));
            await Task.Delay(600);
            // Resuming after id 3 gives the last two rows; SN-1 is listed for item 4, and item 5
            // carries promotion 1.
            var (_, second) = await Call(shop, "stock", "{\"pageSize\":4,\"afterStockId\":3}");
            Assert.Equal(("4,5", "false", "SN-1", "1"), (Ids(second), S(second, "hasMore"),
                S(second, "items.0.serial_numbers.0.number"), S(second, "items.1.promotion.promotion_id")));

            // Raises item 2's sell to 6 through the service, because the HTTP update route answers
            // 403 without a licence.
            StockService.Instance.UpdateStockAsync(shop, "t", new StockUpdateRequest { Items = { new StockUpdateItem { StockId = 2, Sell = 6 } } });
            await Task.Delay(600);
            // The delta starts from the first page's syncTimestamp, so only the updated item 2
            // comes back, its 6 plus 10% GST giving 6.6.
            var (_, delta) = await Call(shop, "stock", $"{{\"lastSyncTimestamp\":\"{S(first, "syncTimestamp")}\"}}");
            Assert.Equal(("true", "2", 6.6), (S(delta, "isDeltaSync"), Ids(delta), double.Parse(S(delta, "items.0.sell_inc"))));
        }

        [Fact]
        public async Task ActivityShowsTheLatestOfEachKind()
        {
            var (status, json) = await Call(Shop, "stock/activity", "{\"stock_id\":1}");
            // The SA docket (quantity 2), the IV docket (1) and special order 1 (1) are listed;
            // special order 2, with status 4 and quantity 5, is not.
            Assert.Equal((HttpStatusCode.OK, "SA 1 2,IV 2 1,CSO 1 1"), (status, string.Join(",", json.GetProperty("activities").EnumerateArray()
                .Select(a => $"{S(a, "transaction")} {S(a, "tran_id")} {S(a, "quantity")}"))));
            // Stock id 0 is refused with 400 even though a Stock row 0 exists.
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(Shop, "stock/activity", "{\"stock_id\":0}")).Status);
        }

        [Fact]
        public async Task LastSoldPriceFallsBackToTheArchive()
        {
            var shop = NewShop();
            async Task<string> Price(int id) => S((await Call(shop, $"stock/{id}/lastsoldprice")).Json, "last_sold_price");
            // Item 1's last price is 21, from the IV line, not the 22 of the SA line; item 2 has
            // no docket line, so its price is null.
            Assert.Equal(("21", "null"), (await Price(1), await Price(2)));
            // Builds a second database holding a sale of item 2 at 4.5 and moves it into the shop
            // folder as archive.mdb.
            File.Move(TestDb.Create(@"INSERT INTO Docket (Docket_Id, ""Transaction"") VALUES (1, 'SA');
                INSERT INTO DocketLine (Line_Id, Docket_Id, Stock_Id, Sell_Inc) VALUES (1, 1, 2, 4.5);"), Folder(shop, "archive.mdb"));
            // With the archive in place, item 2's price now comes from it.
            Assert.Equal("4.5", await Price(2));
            Assert.Equal(HttpStatusCode.BadRequest, (await Call(shop, "stock/0/lastsoldprice")).Status);
        }

        /// <summary>
        /// Six rows with ids 0 to 5, so the checksum is their sum: 0+1+2+3+4+5 = 15.
        /// </summary>
        [Fact]
        public async Task MetadataCountsAndSumsTheIds() => Assert.Equal("{\"count\":6,\"min_stock_id\":0,\"max_stock_id\":5,\"id_checksum\":15}",
            S((await Call(Shop, "stock/metadata")).Json, "metadata"));

        /// <summary>
        /// Both ends are inclusive: 1 to 1000 stops at the highest id, 5, and leaves out 0, while a
        /// reversed range is refused with an empty list.
        /// </summary>
        [Theory]
        [InlineData(1, 1000, HttpStatusCode.OK, "[1,2,3,4,5]")]
        [InlineData(3, 4, HttpStatusCode.OK, "[3,4]")]
        [InlineData(5, 1, HttpStatusCode.BadRequest, "[]")]
        public async Task IdsAreListedInAnInclusiveRange(int from, int to, HttpStatusCode status, string ids)
        {
            var (actual, json) = await Call(Shop, "stock/ids", $"{{\"from_stock_id\":{from},\"to_stock_id\":{to}}}");
            Assert.Equal((status, ids), (actual, S(json, "stock_ids")));
        }

        [Fact]
        public async Task PicturesAreServedFromALookupsUrls()
        {
            // A default request starts at id 0, so items[1] is item 1, the one with a picture.
            var item = (await Call(Shop, "stock", "{}")).Json.GetProperty("items")[1];
            var picture = await _http.GetAsync(S(item, "picture_url"));
            Assert.Equal("image/jpeg", picture.Content.Headers.ContentType!.MediaType);
            // The full picture is served byte for byte as stored.
            Assert.Equal(File.ReadAllBytes(Folder(Shop, "Pictures", "1.jpg")), await picture.Content.ReadAsByteArrayAsync());
            var thumbnail = await _http.GetAsync(S(item, "thumbnail_url"));
            // The thumbnail comes back 200 wide, narrower than the 320-wide stored picture.
            Assert.Equal(200, Image.Identify(await thumbnail.Content.ReadAsByteArrayAsync()).Width);
        }

        [Theory]
        [InlineData("pictures/1", null)]
        [InlineData("pictures/1/thumbnail", "bad")]
        [InlineData("pictures/2", "1")]           // another item's signature
        [InlineData("pictures/2/thumbnail", "2")] // its own, but there is no picture
        public async Task PicturesNeedTheirOwnSignatureAndAFile(string path, string? sig)
        {
            // Numeric cases are replaced with a real signature for that item; null and "bad" pass
            // through as they are.
            sig = int.TryParse(sig, out var id) ? ImageUrlSigner.Sign(Shop, id) : sig;
            var response = await _http.GetAsync($"shopfronts/{Shop}/{path}" + (sig == null ? "" : "?sig=" + sig));
            // Every case gets 404, so a missing or wrong signature looks the same as a missing
            // file.
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task UpdateIsLicenceGatedAndBehindItChangesTheRow()
        {
            var shop = NewShop();
            // Item 2 changes, item 0 is skipped and item 99 has no row.
            var body = "{\"items\":[{\"stock_id\":2,\"description\":\"Nails\",\"sell\":6},{\"stock_id\":0},{\"stock_id\":99}]}";
            Assert.Equal(HttpStatusCode.Forbidden, (await Call(shop, "stock/update", body)).Status);

            var result = StockService.Instance.UpdateStockAsync(shop, "t", JsonSerializer.Deserialize<StockUpdateRequest>(body)!);
            // The result counts one updated, one missing (99) and one skipped (0), and is still an
            // overall success.
            Assert.Equal((true, 1, 1, 1), (result.Success, result.Updated, result.Missing, result.Skipped));
            // Sell 6 with 10% GST reads back as 6.6 inc.
            Assert.Equal(("Nails", 6.6), (Item(shop, 2).Description, Item(shop, 2).SellInc));
        }

        [Fact]
        public async Task UploadIsLicenceGatedAndBehindItWritesTheFilesAndName()
        {
            var shop = NewShop();
            var jpeg = Jpeg(640);
            var content = new ByteArrayContent(jpeg) { Headers = { { "Content-Type", "image/jpeg" } } };
            // Without a licence, the upload route answers 403.
            Assert.Equal(HttpStatusCode.Forbidden, (await _http.PostAsync($"shopfronts/{shop}/pictures/2", content)).StatusCode);

            var result = await StockService.Instance.UploadStockImageAsync(shop, 2, new MemoryStream(jpeg), "http://hub");
            Assert.True(result.Success, result.Message);
            // The original bytes are kept unchanged as Pictures/2.jpg.
            Assert.Equal(jpeg, File.ReadAllBytes(Folder(shop, "Pictures", "2.jpg")));
            // A 200-wide thumbnail is written to Thumbnails/2.jpg, and item 2's picture_file_name
            // is set to 2.jpg.
            Assert.Equal((200, "2.jpg"), (Image.Identify(File.ReadAllBytes(Folder(shop, "Thumbnails", "2.jpg"))).Width, Item(shop, 2).PictureFileName));

            // A GIF header is not a JPEG, so the upload fails and no picture file is written.
            result = await StockService.Instance.UploadStockImageAsync(shop, 4, new MemoryStream(Encoding.ASCII.GetBytes("GIF89a")), "http://hub");
            Assert.Equal((false, false), (result.Success, File.Exists(Folder(shop, "Pictures", "4.jpg"))));
        }

        [Theory]
        [InlineData(4, null, "0,1,2,3", true, 3)]
        [InlineData(3, 2, "3,4,5", true, 5)]    // a full last page still says hasMore
        [InlineData(3, 5, "", false, null)]
        [InlineData(0, null, "0,1,2,3,4,5", false, 5)] // no page size: 5000
        public void PagesFollowTheCursor(int pageSize, int? after, string ids, bool hasMore, int? last)
        {
            var page = Sync(Shop, new StockLookupRequest { PageSize = pageSize, AfterStockId = after });
            Assert.Equal((ids, hasMore, last), (Ids(page), page.HasMore, page.LastStockId));
        }

        /// <summary>
        /// Each change stamps one source with the current time: a Stock row, an Audit row, a
        /// pricing row, a sales order line, or a promotion, and the promotion change brings every
        /// item back. No change brings nothing back.
        /// </summary>
        [Theory]
        [InlineData("UPDATE Stock SET date_modified = {now} WHERE stock_id = 2", -1, "2")]
        [InlineData("INSERT INTO Audit (audit_id, audit_date, stock_id) VALUES (9, {now}, 4)", -1, "4")]
        [InlineData("UPDATE Pricing_Stock SET date_modified = {now}", -1, "1")]
        [InlineData("INSERT INTO SalesOrder (SalesOrder_Id, SalesOrder_Date) VALUES (9, {now}); INSERT INTO SalesOrderLine (Line_Id, SalesOrder_Id, Stock_Id) VALUES (9, 9, 5)", -1, "5")]
        [InlineData("UPDATE Promotions SET date_modified = {now} WHERE promotion_id = 2", -1, "0,1,2,3,4,5")] // may reprice anything
        [InlineData("", -1, "")]
        [InlineData("", 10, "0,1,2,3,4,5")] // ahead of the hub's clock: a full sync
        public void DeltaBringsRowsChangedSinceTheLastSync(string change, int minutes, string ids)
        {
            // The changes are stamped with local time, while the request carries UTC, either one
            // minute back or ten minutes ahead.
            var page = Sync(NewShop(change.Replace("{now}", $"'{DateTime.Now:yyyy-MM-dd HH:mm:ss}'") + ";"),
                new StockLookupRequest { LastSyncTimestamp = DateTime.UtcNow.AddMinutes(minutes) });
            // Only a timestamp in the past gives a delta; the one ten minutes ahead gives a full
            // sync.
            Assert.Equal((minutes < 0, ids), (page.IsDeltaSync, Ids(page)));
        }

        /// <summary>
        /// Item 1 sells at 20 + 10% GST = 22. Its stock grade is 22 × 0.9 = 19.8, its category
        /// grade is cost 10 × 1.5 × 1.1 = 16.5, and its global grade is 22 − 1 = 21. Item 5 is
        /// stored inc at 33, giving 32 globally and 33 × 0.9 = 29.7 on promotion. Package 3 adds up
        /// to 33. Items 5 and 3 have no stock or category grade rows, so those grades are null.
        /// </summary>
        [Theory]
        [InlineData(1, 22, 19.8, 16.5, 21, null)]   // stock -10%, category cost +50%, global -$1; its promotion is over
        [InlineData(5, 33, null, null, 32, 29.7)]  // stored inc; promotion -10%
        [InlineData(3, 33, null, null, 32, null)]  // packages are never on promotion
        public void PricesGradesAndPromotionsFollowTheirRules(int id, double sellInc, double? stock, double? category, double global, double? promotion)
        {
            var item = Item(Shop, id);
            Assert.Equal((sellInc, stock, category, global, promotion), (R(item.SellInc), R(item.PricingGradesStock?.Default),
                R(item.PricingGradesCategories?.Default), R(item.PricingGradesGlobal!.Default), R(item.Promotion?.PromotionRRP)));
        }

        /// <summary>
        /// The components add up to 22 + 2 × 5.5 = 33 inc, and by default the package's GST comes
        /// off that: 33 / 1.1 = 30 ex. With tax_components set and item 2 under INC, the expected
        /// ex total is 31 instead. With no Package rows, every value is 0.
        /// </summary>
        [Theory]
        [InlineData("", 30, 33, 2)] // the package's own sales tax comes off each component
        [InlineData("UPDATE Stock SET tax_components = -1 WHERE stock_id = 3; UPDATE Stock SET sales_tax = 'INC' WHERE stock_id = 2;", 31, 33, 2)] // each its own
        [InlineData("DELETE FROM Package;", 0, 0, 0)]
        public void PackagesAddUpTheirComponents(string change, double sellEx, double sellInc, int components)
        {
            var kit = Item(NewShop(change), 3);
            // Cost inc is the components' costs with GST: (1 × 10 + 2 × 2) × 1.1 = 15.4.
            Assert.Equal((sellEx, sellInc, components == 0 ? 0 : 15.4, components), (R(kit.SellEx), R(kit.SellInc), R(kit.CostInc), kit.PackageComponents!.Count));
        }
    }
}
