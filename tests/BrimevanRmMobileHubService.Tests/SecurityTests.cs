#nullable enable
using System;
using System.Linq;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    public class SecurityTests
    {
        // Stored as the database stores them: XOR-170 text through the hub's own encoder.
        static string Enc(string plain) => "'" + LegacySecurityHelper.Encrypt(plain).Replace("'", "''") + "'";

        // A permissions field whose Transaction byte (index 20) holds the given restriction bits.
        static string Perm(int transactionBits)
        {
            var plain = new char[30];
            plain[20] = (char)transactionBits;
            return Enc(new string(plain));
        }

        static readonly string Sql = $@"
            INSERT INTO Groups VALUES (1, {Enc("Sales")}, {Enc("SL")}, {Enc("Sales staff")}, {Perm(0x03)}, '2024-01-01 00:00:00');
            INSERT INTO Groups VALUES (2, {Enc("Tills")}, {Enc("TL")}, '', {Perm(0x01)}, NULL);
            INSERT INTO Staff VALUES (10, '100', 'Ann', 'Lee', 'Ann', NULL, 0), (11, '101', 'Bob', 'Ray', 'Bob', NULL, 0),
                                     (12, '102', 'Cy', 'Day', 'Cy', NULL, 0);
            INSERT INTO StaffGroups VALUES (10, 1), (11, 1), (11, 2);
            INSERT INTO StaffPasswords VALUES (10, {Enc("secret")});";

        static readonly string Shop = TestDb.Shopfront(TestDb.Create(Sql));
        static readonly SecurityService Service = SecurityService.Instance;

        [Fact]
        public void TheCatalogueNamesEveryPermissionWithItsGroup()
        {
            var catalogue = Service.GetPermissionsCatalogAsync();
            Assert.True(catalogue.Success);
            var item = Assert.Single(catalogue.Permissions, p => p.Name == "File_AccountExport");
            Assert.Equal(("File", (int)LegacyPermission.File_AccountExport), (item.Group, item.PermissionId));
            Assert.DoesNotContain(catalogue.Permissions, p => p.PermissionId == 0);
        }

        [Fact]
        public void GroupsAreDecodedWithTheirRestrictedPermissions()
        {
            var result = Service.GetGroupsAsync(Shop, default);
            Assert.True(result.Success && result.SecurityEnabled);
            var sales = result.Groups.Single(g => g.GroupId == 1);
            Assert.Equal(("Sales", "SL", "Sales staff"), (sales.Name, sales.Abbreviation, sales.Description));
            Assert.Equal(new[] { "Transaction", "Transaction_Sales", "Transaction_GoodsReceived" },
                sales.RestrictedPermissions.Select(p => p.Name).OrderBy(n => n.Length));
            Assert.Contains(sales.GrantedPermissions, p => p.Name == "Transaction_ReturnedGoods");
        }

        [Theory]
        [InlineData("100", "SECRET", true)]   // the stored password, compared ignoring case
        [InlineData("100", "wrong", false)]
        [InlineData("100", "", false)]
        [InlineData("102", "", true)]         // no stored password: signs in with none
        [InlineData("102", "secret", false)]
        [InlineData("999", "secret", false)]  // unknown staff number
        [InlineData("", "secret", false)]
        public void AuthenticationChecksTheStaffNumberAndPassword(string staffNo, string password, bool ok)
        {
            var result = Service.AuthenticateAsync(Shop, staffNo, password, default);
            Assert.Equal(ok, result.Success);
            Assert.Equal(ok, result.Staff?.StaffNo == staffNo);
        }

        [Theory]
        [InlineData(10, "Transaction,Transaction_GoodsReceived,Transaction_Sales")]
        [InlineData(11, "Transaction,Transaction_Sales")]   // in both groups: what either grants
        [InlineData(12, "")]                                // in no group: nothing restricted
        public void StaffHaveWhatAnyOfTheirGroupsGrants(int staffId, string restricted)
        {
            var result = Service.GetStaffByIdAsync(Shop, staffId, default);
            Assert.True(result.Success);
            Assert.Equal(restricted, string.Join(",", result.RestrictedPermissions.Select(p => p.Name).OrderBy(n => n)));
            Assert.Equal(Enum.GetValues(typeof(LegacyPermission)).Length - 1, result.GrantedPermissions.Count + result.RestrictedPermissions.Count);
        }

        [Fact]
        public void StaffAreFoundByBarcodeAndUnknownOnesAreNot()
        {
            var found = Service.GetStaffByBarcodeAsync(Shop, "101", default);
            Assert.True(found.Success);
            Assert.Equal((11, false), (found.Staff!.StaffId, found.Staff.HasPassword));
            Assert.Equal(new[] { 1, 2 }, found.GroupIds);
            Assert.False(Service.GetStaffByBarcodeAsync(Shop, "nope", default).Success);
            Assert.False(Service.GetStaffByIdAsync(Shop, 99, default).Success);
        }

        [Fact]
        public void TheStaffListCountsAssignedStaffAndPasswords()
        {
            var result = Service.GetStaffAsync(Shop, default);
            Assert.True(result.Success && result.SecurityEnabled);
            Assert.Equal((3, 2), (result.StaffCount, result.AssignedCount));
            Assert.Equal(new[] { 10 }, result.Staff.Where(s => s.HasPassword).Select(s => s.StaffId));
        }

        [Fact]
        public void AnOlderDatabaseWithoutSecurityTablesHasSecurityDisabled()
        {
            var shop = TestDb.Shopfront(TestDb.Create(
                "DROP TABLE Groups; DROP TABLE StaffGroups; DROP TABLE StaffPasswords; INSERT INTO Staff (staff_id, barcode) VALUES (5, '5');"));
            var groups = Service.GetGroupsAsync(shop, default);
            Assert.True(groups.Success);
            Assert.False(groups.SecurityEnabled);
            Assert.Empty(groups.Groups);
            var auth = Service.AuthenticateAsync(shop, "5", null, default);
            Assert.True(auth.Success);
            Assert.False(auth.SecurityEnabled);
            Assert.Empty(auth.RestrictedPermissions);
        }

        [Fact]
        public void AnUnknownShopfrontIsAFailedResult()
        {
            Assert.False(Service.GetStaffAsync("no-such-shopfront", default).Success);
            Assert.False(Service.AuthenticateAsync("no-such-shopfront", "100", "secret", default).Success);
        }
    }
}
