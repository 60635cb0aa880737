/*
 * Calls the stocktake routes over HTTP through a client keyed with the device name Counter. The
 * commit, backup-name checks and trial allowance go straight to StockService and LicenseManager.
 * The shared Shop holds two items and three Audit rows dated relative to when it is built, which
 * the initcheck window depends on. Call pauses 600 ms before every request. The backup and licence
 * tests delete the files they write in finally blocks.
 */
#nullable enable
using System;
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
    // The stocktake jobs as a paired device calls them; the commit, licence-gated here, through the
    // service the controller calls. In the licensing collection: its fixture keeps the licence store in a temp folder.
    [Collection("Licensing")]
    public class StocktakeJobTests : IDisposable
    {
        /// <summary>
        /// Gives a quoted local-time SQL literal that many minutes back, e.g. Ago(10) for ten
        /// minutes ago.
        /// </summary>
        static string Ago(int minutes) => "'" + DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-dd HH:mm:ss") + "'";

        // Sales of 42 and 43 in the last half hour; a goods receipt of 42 two hours ago.
        static readonly string Shop = TestDb.Shopfront(TestDb.Create($@"
            INSERT INTO Stock (stock_id, description, quantity) VALUES (42, 'Garden hose', 7), (43, 'Hose fitting', 20);
            INSERT INTO Audit (audit_id, audit_date, source_id, tran_type, stock_id, movement) VALUES
              (1, {Ago(10)}, 501, 'SA', 42, -1), (2, {Ago(5)}, 502, 'SA', 43, -2.5), (3, {Ago(120)}, 400, 'GR', 42, 10);"));

        /// <summary>
        /// The device name Counter comes back as mobile_device_name from initcheck.
        /// </summary>
        readonly HttpClient _http = TestHost.StartKeyed("Counter");

        public void Dispose() => WebHostRunner.Stop();

        // Waits out the per-device 500 ms limit of the stocktake routes before each call.
        async Task<(HttpStatusCode Status, JsonElement Json)> Call(string path, string? body = null)
        {
            // A 600 ms pause clears the 500 ms limit with a margin.
            await Task.Delay(600);
            return await _http.Call(path, body);
        }

        [Fact]
        public async Task InitCheckReturnsTheLastHalfHoursAuditsNewestFirstAndAnEmptyBodySucceeds()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/stocktake/initcheck", "{\"data\":[{\"stock_id\":42},{\"stock_id\":43}]}");
            Assert.Equal(HttpStatusCode.OK, status);
            // Only the two sales fall in the last half hour, not the goods receipt 120 minutes
            // back. 43's sale (5 minutes ago) is newer than 42's (10 minutes ago), so it comes
            // first.
            Assert.Equal(new[] { "43 SA 502 -2.5", "42 SA 501 -1" }, json.GetProperty("data").EnumerateArray().Select(a =>
                $"{a.GetProperty("stock_id").GetInt32()} {a.GetProperty("tran_type").GetString()} {a.GetProperty("source_id").GetInt32()} {a.GetProperty("movement").GetDouble()}"));
            Assert.Equal(("Counter", 2), (json.GetProperty("mobile_device_name").GetString(), json.GetProperty("total_stocks").GetInt32()));

            (status, json) = await Call($"shopfronts/{Shop}/stocktake/initcheck", "{}");
            // An empty body still answers 200, with the message and an empty data array.
            Assert.Equal((HttpStatusCode.OK, "No stock IDs provided", 0), (status, json.GetProperty("message").GetString(), json.GetProperty("data").GetArrayLength()));
        }

        [Fact]
        public void CommitInsertsTheCountedQuantitiesAndSkipsNonPositiveIds()
        {
            // An empty database, so every row read back comes from this commit.
            var shop = TestDb.Shopfront(TestDb.Create());
            // The 500 ms part checks that stored times are cut to whole seconds.
            var counted = new DateTime(2024, 5, 6, 7, 8, 9, 500);
            var result = StockService.Instance.CommitStocktakeAsync(shop, "dev", new StocktakeCommitRequest
            {
                Data = { new() { StockId = 42, Quantity = 3, StocktakeDate = counted }, new() { StockId = 43, Quantity = 19.5 }, new() { StockId = 0, Quantity = 1 } }
            });
            // Stock id 0 is skipped; the other two rows are inserted.
            Assert.Equal((true, 2, 1), (result.Success, result.Inserted, result.Skipped));

            // Opens the shop's recent.mdb with Microsoft.Data.Sqlite to read back what the commit
            // wrote.
            using var conn = new SqliteConnection("Data Source=" + Path.Combine(AppConfig.Instance.Shopfronts.Single(s => s.Id == shop).FolderPath, "recent.mdb"));
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT group_concat(stock_id || ':' || quantity, ' ') FROM Stocktake";
            // Quantity 3 comes back as 3.0, so it is stored as a real value.
            Assert.Equal("42:3.0 43:19.5", cmd.ExecuteScalar());
            cmd.CommandText = "SELECT stocktake_date || '|' || date_modified FROM Stocktake WHERE stock_id = 42";
            // Both dates are the counted time without its milliseconds, so date_modified takes the
            // given date rather than the current time.
            Assert.Equal("2024-05-06 07:08:09|2024-05-06 07:08:09", cmd.ExecuteScalar());
        }

        [Fact]
        public async Task BackupIsSavedUnderTheDeviceAndShopfrontThenListedAndLoadedAndAnEmptyOneIsRefused()
        {
            // The device id till/2 comes back as till_2 at the start of the file name.
            var (status, saved) = await Call($"shopfronts/{Shop}/stocktake/backup",
                "{\"mobile_device_id\":\"till/2\",\"data\":[{\"stock_id\":42,\"quantity\":3},{\"stock_id\":43,\"quantity\":19.5}]}");
            var fileName = saved.GetProperty("file_name").GetString()!;
            // A name for shopfront Test_2, placed in the same backup folder, must not show up in
            // this shop's list.
            var other = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "incoming", "backup", "x_backup_Test_2_20240101000000.json");
            File.WriteAllText(other, "{}"); // shopfront "Test_2"'s
            try
            {
                Assert.Equal((HttpStatusCode.OK, 2), (status, saved.GetProperty("item_count").GetInt32()));
                Assert.StartsWith("till_2_backup_Test_", fileName);

                var (_, list) = await Call($"shopfronts/{Shop}/stocktake/backup");
                var names = list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("file_name").GetString()).ToList();
                Assert.Contains(fileName, names);
                Assert.DoesNotContain(Path.GetFileName(other), names);

                // Loading returns the two items, including the second one's 19.5, with the shop's
                // folder path as shopfront.
                var (_, loaded) = await Call($"shopfronts/{Shop}/stocktake/backup/{fileName}");
                var data = loaded.GetProperty("data");
                Assert.Equal((2, 19.5), (data.GetProperty("total_stocks").GetInt32(), data.GetProperty("data")[1].GetProperty("quantity").GetDouble()));
                Assert.Equal(AppConfig.Instance.Shopfronts.Single(s => s.Id == Shop).FolderPath, data.GetProperty("shopfront").GetString());

                // A name in the right form for this shop, but with no file behind it, gets 404.
                Assert.Equal(HttpStatusCode.NotFound, (await Call($"shopfronts/{Shop}/stocktake/backup/nothing_backup_Test_1.json")).Status);
                // An empty data array is refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await Call($"shopfronts/{Shop}/stocktake/backup", "{\"data\":[]}")).Status);
            }
            finally
            {
                File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "incoming", "backup", fileName));
                File.Delete(other);
            }
        }

        [Fact]
        public async Task LimitReportsTheStoredTrialAllowance()
        {
            var store = new LicenseStore(LicenseManager.GetDefaultRootPath());
            // Saved at the default root, which the Licensing fixture keeps in a temp folder.
            store.Save(new LicenseConfig { IsTrialLicense = true, StocktakeItemLimit = 100, StocktakeItemsUsed = 95 });
            try
            {
                var (status, json) = await Call("stocktake/limit");
                Assert.Equal(HttpStatusCode.OK, status);
                // Remaining is 100 − 95 = 5.
                Assert.Equal((100, 95, 5), (json.GetProperty("limit").GetInt32(), json.GetProperty("used").GetInt32(), json.GetProperty("remaining").GetInt32()));
            }
            finally
            {
                // Removes license.json so later tests in the collection don't read this trial.
                File.Delete(Path.Combine(LicenseManager.GetDefaultRootPath(), "license.json"));
            }
        }

        // A trial batch is charged whole or not at all; non-trial licences and a zero limit count nothing.
        [Theory]
        [InlineData(true, 100, 5, true, 100)]
        [InlineData(true, 100, 10, false, 95)]
        [InlineData(true, 0, 10, true, 95)]
        [InlineData(false, 100, 10, true, 95)]
        [InlineData(true, 100, 0, true, 95)]
        public void TrialStocktakeItemsAreCountedAgainstTheLimit(bool trial, int limit, int count, bool allowed, int usedAfter)
        {
            // A fresh folder per case, so no case sees another case's saved config.
            var root = Path.Combine(Path.GetTempPath(), "hub-trial-" + Guid.NewGuid().ToString("N"));
            new LicenseStore(root).Save(new LicenseConfig { IsTrialLicense = trial, StocktakeItemLimit = limit, StocktakeItemsUsed = 95 });
            var manager = new LicenseManager(root, "test-account");
            // Each case starts at 95 used. A trial batch of 5 reaches exactly 100 and is allowed,
            // while a batch of 10 would make 105, so it is refused and 95 is kept. The zero-limit,
            // non-trial and zero-count cases are allowed and leave 95.
            Assert.Equal((allowed, usedAfter), (manager.TryConsumeStocktakeItems(count), manager.LoadConfig()!.StocktakeItemsUsed));
            Directory.Delete(root, true);
        }

        // A backup loads only by a bare .json name that ends with this shopfront's name and a timestamp.
        [Theory]
        [InlineData("../x_backup_Test_1.json", "Invalid file name")]
        [InlineData("x_backup_Test_1.txt", "Invalid file name")]
        [InlineData("x_backup_Other_1.json", "Backup not found for this shopfront")]
        [InlineData("x_backup_Test_2_1.json", "Backup not found for this shopfront")] // shopfront "Test_2"'s
        [InlineData("x_backup_Test_1.json", "Backup file not found")]
        public async Task BackupFileNamesAreChecked(string fileName, string message)
        {
            // Called directly with device dev. The first two names fail the form check, the next
            // two belong to another shopfront, and the last is well-formed but has no file.
            var result = await StockService.Instance.GetStocktakeBackupAsync(Shop, "dev", fileName);
            Assert.Equal((false, message), (result.Success, result.Message));
        }
    }
}
