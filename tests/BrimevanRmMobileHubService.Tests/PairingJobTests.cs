/*
 * Tests the pairing, validation, info, data, metrics, task, connection and shopfront routes over
 * HTTP, as a device calls them. One seeded database supplies the shop settings and tax codes. A
 * second, empty one gives a shopfront the device must not reach. Each test instance resets
 * AuthRateLimiter, starts the host, and pairs a fresh device named Till 2. Dispose stops the host
 * and resets the limiter, so rate-limit counts never carry into the next test.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Pairing, server and shopfront jobs over HTTP as a device calls them.
    public class PairingJobTests : IDisposable
    {
        /// <summary>
        /// Settings and tax codes that the connect test reads back. The auto-charge values are
        /// stored as text.
        /// </summary>
        static readonly string Db = TestDb.Create(@"
            INSERT INTO GlobalSysInfo VALUES ('sales', 'Sales rep'), ('reminder', 'Thanks for shopping at Elm St'),
                ('AutoChargeSale', 'True'), ('AutoChargeSaleStock', '42'), ('AutoChargeSalePercen', '2.5');
            INSERT INTO SysInfo VALUES ('version', '12.4');
            INSERT INTO TaxCodes VALUES (1, 'G', 'GST', 10, 1, 'No', '4-1000', '5-1000', '2024-03-05 10:00:00'),
                                        (2, 'FRE', 'GST free', 0, 1, 'No', '4-1010', '5-1010', NULL);");
        /// <summary>
        /// The shopfront the test devices connect to.
        /// </summary>
        static readonly string Shop = TestDb.Shopfront(Db);
        /// <summary>
        /// A second shopfront, with no seeded rows, used to test restriction.
        /// </summary>
        static readonly string OtherShop = TestDb.Shopfront(TestDb.Create());

        readonly HttpClient _http;
        /// <summary>
        /// A new enabled device for each test, so keys are not shared between tests.
        /// </summary>
        readonly PairedDeviceConfig _device = TestHost.Device("Till 2");

        public PairingJobTests()
        {
            // Reset before the host starts, so attempts left by an earlier test cannot lock this
            // one out.
            AuthRateLimiter.Reset();
            _http = new HttpClient { BaseAddress = new Uri(TestHost.Start()) };
        }

        public void Dispose()
        {
            WebHostRunner.Stop();
            // Reset again so this test's failed attempts do not reach the next one.
            AuthRateLimiter.Reset();
        }

        [Fact]
        public async Task TheCodeIsShownInTheWindowAndPairingEnablesTheDevice()
        {
            string? shown = null, completed = null;
            EventHandler<string> onCode = (_, code) => shown = code;
            EventHandler onPaired = (_, _) => completed = "yes";
            // UiNotifier's events are static, so the handlers are removed in finally to stop them
            // capturing codes for later tests.
            UiNotifier.PairingCodeGenerated += onCode;
            UiNotifier.PairingCompleted += onPaired;
            try
            {
                // Only the window shows the code; the caller is not told it.
                Assert.False((await _http.Call("paircode")).Json.TryGetProperty("pairingCode", out _));
                var code = shown;
                // The shown code matches exactly one device entry, which stays disabled until
                // paired.
                var pending = AppConfig.Instance.PairedDevices.Single(d => d.PairingCode == code);
                Assert.False(pending.IsEnabled);

                // Request member names are read without regard to case.
                var body = $"{{\"PairingCode\":\"{code}\",\"deviceName\":\"Till 4\",\"deviceType\":\"iOS\"}}";
                var (status, json) = await _http.Call("pair", body);
                Assert.Equal(HttpStatusCode.OK, status);
                // Pairing completes that pending entry, and its id is returned as deviceId.
                Assert.Equal(pending.Id, json.GetProperty("deviceId").GetString());
                Assert.True(pending.IsEnabled);
                Assert.Equal(("Till 4", "iOS"), (pending.DeviceName, pending.DeviceType));
                Assert.Equal("yes", completed);
                // The code is spent once claimed.
                Assert.Equal(HttpStatusCode.Unauthorized, (await _http.Call("pair", body)).Status);
            }
            finally
            {
                UiNotifier.PairingCodeGenerated -= onCode;
                UiNotifier.PairingCompleted -= onPaired;
            }
        }

        [Fact]
        public async Task ValidateNamesTheDevice()
        {
            // An empty body with a valid key is enough for validate.
            var (status, json) = await _http.Call("validate", "", _device.ApiKey);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Till 2", json.GetProperty("deviceName").GetString());
        }

        [Fact]
        public async Task InfoCountsEnabledDevicesAndDiscoverNamesTheService()
        {
            var info = (await _http.Call("info")).Json;
            // Compared with the live config rather than a fixed number, because other tests add
            // devices to it.
            Assert.Equal(AppConfig.Instance.PairedDevices.Count(d => d.IsEnabled), info.GetProperty("pairedDevicesCount").GetInt32());
            var discover = (await _http.Call("discover")).Json;
            Assert.Equal("Brimevan.Rm.MobileHub", discover.GetProperty("service").GetString());
            // The port reported by discover is the one the hub is configured with.
            Assert.Equal(AppConfig.Instance.Port, discover.GetProperty("port").GetInt32());
        }

        [Fact]
        public async Task DataIsProcessedForAPairedDevice()
        {
            var (status, json) = await _http.Call("data", "{\"data\":\"scan 42\"}", _device.ApiKey);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("Success", json.GetProperty("status").GetString());
            // The data is echoed back with a Processed: prefix.
            Assert.Equal("Processed: scan 42", json.GetProperty("data").GetProperty("result").GetString());

            // The finished task stays listed for a few seconds.
            var task = (await _http.Call("tasks")).Json.GetProperty("tasks").EnumerateArray()
                .Single(t => t.GetProperty("taskId").GetString() == json.GetProperty("data").GetProperty("taskId").GetString());
            Assert.Equal("Completed", task.GetProperty("status").GetString());
        }

        [Fact]
        public async Task MetricsAreFoundByRouteCountErrorsAndReset()
        {
            // Reset first so the counts below start from zero.
            await _http.Call("metrics/reset", "");
            await _http.Call("validate", "", _device.ApiKey);
            // Without a key, validate fails and is counted as an error.
            await _http.Call("validate", "");
            await _http.Call("info");

            var (status, json) = await _http.Call("metrics/info");
            Assert.Equal(HttpStatusCode.OK, status);
            // Endpoints are keyed by method and route, and info was called once.
            Assert.Equal(("GET /api/info", 1), (json.GetProperty("endpoint").GetString(), json.GetProperty("totalRequests").GetInt32()));
            var validate = (await _http.Call("metrics")).Json.GetProperty("endpoints").EnumerateArray()
                .Single(e => e.GetProperty("endpoint").GetString() == "POST /api/validate");
            // Validate has one success, with the key, and one error, without it.
            Assert.Equal((1, 1), (validate.GetProperty("successCount").GetInt32(), validate.GetProperty("errorCount").GetInt32()));

            await _http.Call("metrics/reset", "");
            // After a reset the info endpoint has no entry, so looking it up is a 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _http.Call("metrics/info")).Status);
            var tasks = (await _http.Call("tasks")).Json;
            // The activeTasks count matches the number of entries in the tasks list.
            Assert.Equal(tasks.GetProperty("tasks").GetArrayLength(), tasks.GetProperty("activeTasks").GetInt32());
        }

        [Fact]
        public async Task ConnectionsNameTheDatabaseInUseAndResetClosesIt()
        {
            // Held open through the process-wide manager for the length of the test.
            using var held = OleDbConnectionManager.OpenConnection(Db, null, CancellationToken.None);
            var open = (await _http.Call("connections")).Json.GetProperty("openConnections").EnumerateArray()
                .Single(c => c.GetProperty("isCurrent").GetBoolean());
            // The connection is named by its file, recent.mdb, with one active use.
            Assert.Equal(("recent.mdb", 1), (open.GetProperty("databaseName").GetString(), open.GetProperty("activeCount").GetInt32()));

            // Resetting connections needs a device key.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _http.Call("connections/reset", "")).Status);
            // The reset reports the one connection that was open.
            Assert.Equal(1, (await _http.Call("connections/reset", "", _device.ApiKey)).Json.GetProperty("previousActiveConnections").GetInt32());
            // No connection is listed afterwards, even though held has not been disposed yet.
            Assert.Equal(0, (await _http.Call("connections")).Json.GetProperty("openConnections").GetArrayLength());
        }

        [Fact]
        public async Task ARestrictedDeviceSeesAndConnectsToOnlyItsShopfront()
        {
            // A device with no restriction sees both shopfronts.
            var all = (await _http.Call("shopfronts", key: _device.ApiKey)).Json.GetProperty("shopfronts").EnumerateArray().Select(s => s.GetProperty("id").GetString()).ToList();
            Assert.Contains(Shop, all);
            Assert.Contains(OtherShop, all);

            var restricted = TestHost.Device("Till 3");
            // Set on the same object the hub holds; the responses below show the hub reads it at
            // request time.
            restricted.AllowedShopfrontId = Shop;
            var json = (await _http.Call("shopfronts", key: restricted.ApiKey)).Json;
            Assert.Equal(Shop, json.GetProperty("shopfronts").EnumerateArray().Single().GetProperty("id").GetString());
            // The one shopfront listed is marked as allowed for this device.
            Assert.True(json.GetProperty("shopfronts")[0].GetProperty("isAllowedFromReg").GetBoolean());
            Assert.Equal(HttpStatusCode.Forbidden, (await _http.Call($"shopfronts/{OtherShop}/connect", "", restricted.ApiKey)).Status);
            // A refused connect leaves the device with no shopfront recorded.
            Assert.Null(restricted.ShopfrontId);
        }

        [Fact]
        public async Task ConnectReadsTheShopSettingsAndAnUnknownShopIsNotFound()
        {
            var (status, json) = await _http.Call($"shopfronts/{Shop}/connect", "", _device.ApiKey);
            Assert.Equal(HttpStatusCode.OK, status);
            // The version comes from SysInfo, and the sales label and reminder come from
            // GlobalSysInfo.
            Assert.Equal(("12.4", "Sales rep", "Thanks for shopping at Elm St"),
                (json.GetProperty("version").GetString(), json.GetProperty("salesCustom").GetString(), json.GetProperty("reminder").GetString()));
            // The stored text True, 42 and 2.5 comes back as a boolean, an integer and a double.
            Assert.Equal((true, 42, 2.5), (json.GetProperty("autoChargeSale").GetBoolean(),
                json.GetProperty("autoChargeSaleStock").GetInt32(), json.GetProperty("autoChargeSalePercent").GetDouble()));
            // Tax codes come back in id order.
            Assert.Equal(new[] { "G", "FRE" }, json.GetProperty("taxCodes").EnumerateArray().Select(t => t.GetProperty("code").GetString()));
            // A successful connect records the shopfront on the device.
            Assert.Equal(Shop, _device.ShopfrontId);

            // An unknown shopfront id is a 404.
            Assert.Equal(HttpStatusCode.NotFound, (await _http.Call("shopfronts/nowhere/connect", "", _device.ApiKey)).Status);
        }

        // Codes use 0 and 1, which generated codes never hold.
        [Theory]
        [InlineData("", HttpStatusCode.BadRequest, "Pairing code is required")]
        [InlineData("111111", HttpStatusCode.Unauthorized, "Invalid or expired pairing code")]
        [InlineData("101010", HttpStatusCode.Unauthorized, "Pairing code has expired")]
        public async Task PairingRefusesAMissingWrongOrExpiredCode(string code, HttpStatusCode expected, string message)
        {
            // Adds a pending device entry whose code expired a minute ago. Each case adds another
            // one, and only the 101010 case looks it up.
            AppConfig.Instance.PairedDevices.Add(new PairedDeviceConfig { PairingCode = "101010", IsEnabled = false, PairingCodeExpiresAt = DateTime.Now.AddMinutes(-1) });
            // An empty code is refused with 400. A code that matches no entry is 401. The expired
            // entry gets its own expiry message.
            var (status, json) = await _http.Call("pair", $"{{\"pairingCode\":\"{code}\",\"deviceName\":\"Late till\"}}");
            Assert.Equal(expected, status);
            Assert.StartsWith(message, json.GetProperty("message").GetString());
        }

        [Theory]
        [InlineData("validate", null)]
        [InlineData("validate", "unknown")]
        [InlineData("validate", "disabled")]
        [InlineData("data", "disabled")]
        [InlineData("shopfronts", "disabled")]
        [InlineData("connect", "disabled")]
        public async Task KeyedRoutesRefuseAMissingUnknownOrDisabledKey(string route, string? key)
        {
            // A disabled device is paired first and then switched off, so its key is known to the
            // hub.
            if (key == "disabled")
            {
                var old = TestHost.Device("Old till");
                old.IsEnabled = false;
                key = old.ApiKey;
            }
            // shopfronts is a GET with the key, connect is a POST with an empty body, and validate
            // and data are POSTs with a data body.
            var (status, _) = route switch
            {
                "shopfronts" => await _http.Call("shopfronts", key: key),
                "connect" => await _http.Call($"shopfronts/{Shop}/connect", "", key),
                _ => await _http.Call(route, "{\"data\":\"x\"}", key),
            };
            // Missing, unknown and disabled keys are all answered with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, status);
        }

        [Theory]
        [InlineData("pair", "{\"pairingCode\":\"111111\",\"deviceName\":\"Guess\"}")]
        [InlineData("validate", "")]
        [InlineData("paircode", null)]
        public async Task TheFifthAttemptFromOneAddressLocksItOut(string route, string? body)
        {
            // Five attempts from the test client's address get through without 429. Validate uses
            // the key unknown; pair and paircode send none.
            for (var i = 0; i < 5; i++)
                Assert.NotEqual((HttpStatusCode)429, (await _http.Call(route, body, route == "validate" ? "unknown" : null)).Status);
            // Built by hand so the valid device key can be sent on a GET as well as a POST.
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, route) { Headers = { { "X-Api-Key", _device.ApiKey } } };
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request);
            // Even with a valid key the next request is refused with 429, because the lockout is
            // by address.
            Assert.Equal((HttpStatusCode)429, response.StatusCode);
            // Retry-After is a whole number of seconds, from 1 to 900.
            Assert.InRange(int.Parse(response.Headers.GetValues("Retry-After").Single()), 1, 900);
        }
    }
}
