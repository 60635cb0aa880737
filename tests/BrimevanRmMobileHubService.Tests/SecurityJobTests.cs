/*
 * Drives the hub's security routes over HTTP against one shopfront database seeded with two
 * groups, three staff and two passwords, each text field stored encrypted through
 * LegacySecurityHelper. The static Shop is built once for the class. xUnit makes a new instance
 * per test, so each test starts its own keyed host through TestHost.StartKeyed, and Dispose stops
 * it. Tests check status codes and JSON: decoded group fields, restriction names, staff group ids,
 * password presence and authentication results. The last test builds a second database without the
 * security tables to check that the routes still answer with security off.
 */
#nullable enable
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // The security jobs over HTTP as a paired device calls them.
    public class SecurityJobTests : IDisposable
    {
        // Stored as the database stores them, through the hub's own encoder.
        static string Enc(string plain) => "'" + LegacySecurityHelper.Encrypt(plain).Replace("'", "''") + "'";

        // A permissions field whose Transaction byte (index 20) holds the given restriction bits.
        static string Perm(int transactionBits)
        {
            // Every index but 20 stays '\0', so the groups differ only in the Transaction byte.
            var plain = new char[30];
            // The int is cast straight to a char code, so Perm(0x03) puts char 3 at index 20
            // before Enc encrypts and quotes the whole string.
            plain[20] = (char)transactionBits;
            return Enc(new string(plain));
        }

        // Managers restrict nothing, casuals Transaction, Sales and Goods Received. Mia manages and is a casual too,
        // Noah is a casual, Ola is in no group and has no password.
        static readonly string Shop = TestDb.Shopfront(TestDb.Create($@"
            INSERT INTO Groups VALUES (1, {Enc("Managers")}, {Enc("MG")}, {Enc("Shop managers")}, {Perm(0)}, '2024-02-01 09:00:00'),
                                      (2, {Enc("Casuals")}, {Enc("CS")}, {Enc("Weekend casuals")}, {Perm(0x03)}, NULL);
            INSERT INTO Staff VALUES (21, 'S21', 'Mia', 'Tan', 'Mia T', NULL, 0), (22, 'S22', 'Noah', 'Vale', '', 'Noah V', 0),
                                     (23, 'S23', 'Ola', 'Wu', 'Ola', NULL, 0);
            INSERT INTO StaffGroups VALUES (21, 1), (21, 2), (22, 2);
            INSERT INTO StaffPasswords VALUES (21, {Enc("Tulip7")}), (22, {Enc("rose")});"));

        /// <summary>
        /// Kept in alphabetical order because Names sorts what it reads, so assertions can compare
        /// the arrays directly.
        /// </summary>
        static readonly string[] CasualRestrictions = { "Transaction", "Transaction_GoodsReceived", "Transaction_Sales" };

        /// <summary>
        /// A field initialiser runs for every test instance, so each test gets its own started host
        /// and Dispose stops it again.
        /// </summary>
        readonly HttpClient _http = TestHost.StartKeyed();

        public void Dispose() => WebHostRunner.Stop();

        Task<(HttpStatusCode Status, JsonElement Json)> Call(string path, string? body = null) => _http.Call(path, body);

        /// <summary>
        /// Reads the name of each entry in the given array and sorts them, so a check doesn't
        /// depend on the order in which the hub returns permissions.
        /// </summary>
        static string[] Names(JsonElement json, string list) =>
            json.GetProperty(list).EnumerateArray().Select(p => p.GetProperty("name").GetString()!).OrderBy(n => n).ToArray();

        [Fact]
        public async Task PermissionsListsEveryPermissionButNone()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/security/permissions");
            Assert.Equal(HttpStatusCode.OK, status);
            // One fewer than the LegacyPermission members: the list leaves out a single value, the
            // None named in the test.
            Assert.Equal(Enum.GetValues(typeof(LegacyPermission)).Length - 1, json.GetProperty("permissions").GetArrayLength());
            // A fresh HttpClient lacks whatever StartKeyed set up on _http, and the same route
            // answers it with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient().GetAsync(new Uri(_http.BaseAddress!, $"shopfronts/{Shop}/security/permissions"))).StatusCode);
        }

        [Fact]
        public async Task GroupsComeDecodedWithTheirRestrictions()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/security/groups");
            // Both seeded groups are counted, and security is reported as enabled while the Groups
            // table exists.
            Assert.Equal((HttpStatusCode.OK, true, 2), (status, json.GetProperty("security_enabled").GetBoolean(), json.GetProperty("group_count").GetInt32()));
            // Index 1 is Casuals, which relies on the groups coming back in id order.
            var casuals = json.GetProperty("groups")[1];
            // The three fields were stored through Enc, so getting plain text back shows the hub
            // decrypts them.
            Assert.Equal(("Casuals", "CS", "Weekend casuals"), (casuals.GetProperty("name").GetString(),
                casuals.GetProperty("abbreviation").GetString(), casuals.GetProperty("description").GetString()));
            Assert.Equal(CasualRestrictions, Names(casuals, "restricted_permissions"));
        }

        [Fact]
        public async Task StaffListShowsGroupsAndPasswords()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/security/staff");
            // Three Staff rows, two of them (Mia and Noah) with StaffGroups rows; Ola has none, so
            // she isn't counted as assigned.
            Assert.Equal((HttpStatusCode.OK, 3, 2), (status, json.GetProperty("staff_count").GetInt32(), json.GetProperty("assigned_count").GetInt32()));
            // Noah's fifth Staff value is empty, and his expected docket name is the sixth, 'Noah
            // V'. Ola has no groups, so string.Join yields an empty string and her line carries
            // two spaces.
            Assert.Equal(new[] { "21 Mia T 1,2 True", "22 Noah V 2 True", "23 Ola  False" }, json.GetProperty("staff").EnumerateArray().Select(s =>
                $"{s.GetProperty("staff_id").GetInt32()} {s.GetProperty("docket_name").GetString()} {string.Join(",", s.GetProperty("group_ids").EnumerateArray())} {s.GetProperty("has_password").GetBoolean()}"));
        }

        [Fact]
        public async Task StaffByIdCarriesTheirGroupsPermissionsAndAnUnknownIdIsNotFound()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/security/staff/22");
            // Staff 22 is only in Casuals, so its restrictions are exactly the casual set and
            // Transaction_Sales is missing from its grants.
            Assert.Equal((HttpStatusCode.OK, "S22"), (status, json.GetProperty("staff").GetProperty("staff_no").GetString()));
            Assert.Equal(CasualRestrictions, Names(json, "restricted_permissions"));
            Assert.DoesNotContain("Transaction_Sales", Names(json, "granted_permissions"));
            // No Staff row 99 exists, so the lookup answers 404 rather than an empty staff object.
            Assert.Equal(HttpStatusCode.NotFound, (await Call($"shopfronts/{Shop}/security/staff/99")).Status);
        }

        [Fact]
        public async Task StaffByBarcodeIsFoundAndAnUnknownBarcodeIsNot()
        {
            var (status, json) = await Call($"shopfronts/{Shop}/security/staff/barcode/S21");
            // S21 is the second Staff value of Mia's row, whose id is 21.
            Assert.Equal((HttpStatusCode.OK, 21), (status, json.GetProperty("staff").GetProperty("staff_id").GetInt32()));
            // In both groups: what either grants.
            Assert.Empty(Names(json, "restricted_permissions"));
            Assert.Equal(HttpStatusCode.NotFound, (await Call($"shopfronts/{Shop}/security/staff/barcode/NOPE")).Status);
        }

        /// <summary>
        /// Mia's stored password is Tulip7. Ola has no StaffPasswords row, so an empty password
        /// passes, and S99 matches no staff.
        /// </summary>
        [Theory]
        [InlineData("S21", "Tulip7", HttpStatusCode.OK)]
        [InlineData("S21", "tulip7", HttpStatusCode.OK)]   // compared ignoring case
        [InlineData("S21", "daisy", HttpStatusCode.Unauthorized)]
        [InlineData("S23", "", HttpStatusCode.OK)]         // no stored password
        [InlineData("S99", "Tulip7", HttpStatusCode.Unauthorized)]
        public async Task AuthenticateChecksTheStaffNumberAndPassword(string staffNo, string password, HttpStatusCode expected)
        {
            // The JSON body is built by interpolation; the inline values hold no quotes or
            // backslashes, so the body stays valid JSON.
            var (status, json) = await Call($"shopfronts/{Shop}/security/authenticate", $"{{\"staff_no\":\"{staffNo}\",\"password\":\"{password}\"}}");
            Assert.Equal(expected, status);
            // An unknown staff number and a wrong password get the same message, so the response
            // does not say which part failed.
            Assert.Equal(expected == HttpStatusCode.OK ? "Authenticated" : "Invalid staff number or password", json.GetProperty("message").GetString());
        }

        [Fact]
        public async Task AnOlderDatabaseWithoutSecurityTablesServesStaffWithSecurityOff()
        {
            // Drops all three security tables and adds one staff row with only an id and a
            // barcode.
            var shop = TestDb.Shopfront(TestDb.Create(
                "DROP TABLE Groups; DROP TABLE StaffGroups; DROP TABLE StaffPasswords; INSERT INTO Staff (staff_id, barcode) VALUES (31, 'O31');"));
            var (status, groups) = await Call($"shopfronts/{shop}/security/groups");
            // Without the Groups table, security is reported off with zero groups, and the route
            // still answers 200.
            Assert.Equal((HttpStatusCode.OK, false, 0), (status, groups.GetProperty("security_enabled").GetBoolean(), groups.GetProperty("group_count").GetInt32()));
            var (_, staff) = await Call($"shopfronts/{shop}/security/staff");
            // With no StaffPasswords table, the one staff row reports no password.
            Assert.Equal((1, false), (staff.GetProperty("staff_count").GetInt32(), staff.GetProperty("staff")[0].GetProperty("has_password").GetBoolean()));
            // While security is off, a staff number alone authenticates.
            Assert.Equal(HttpStatusCode.OK, (await Call($"shopfronts/{shop}/security/authenticate", "{\"staff_no\":\"O31\"}")).Status);
            // Supplying a password, here x, is refused with 401 even with security off.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Call($"shopfronts/{shop}/security/authenticate", "{\"staff_no\":\"O31\",\"password\":\"x\"}")).Status);
        }
    }
}
