/*
 * Builds the staff-security replies the hub sends for one shopfront. Each public call makes its
 * reply object first, with the shopfront id and its configured name, then reads groups, staff,
 * staff-group links and passwords through SecurityDbHelper afresh. It turns those rows into model
 * items. LegacySecurityHelper decodes a group's text fields and its restricted permissions, and
 * whatever is not restricted in the fixed permission catalogue counts as granted. Staff detail and
 * sign-in share ToItem and FillPermissions, so a staff member's groups and combined permissions
 * are worked out the same way in both. Any exception goes through Fail, which logs it and turns it
 * into the reply's message.
 */
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using static Brimevan.Rm.MobileHub.Service.Helpers.SecurityDbHelper;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// Staff security of a shopfront: its groups and their permissions, its staff, and staff sign-in
/// with staff number and password. Synchronous despite the names; every failure comes back as a
/// result with Success false and the message, never as an exception. Security counts as enabled
/// when the shopfront has groups and staff assigned to them (an older database without the Groups
/// or StaffGroups table reads as none).
/// </summary>
public class SecurityService
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the one instance on first use, even when threads
    /// race. The class keeps no per-call fields, so that one instance serves every request.
    /// </summary>
    private static readonly Lazy<SecurityService> _instance = new(() => new SecurityService());
    public static SecurityService Instance => _instance.Value;

    private const string InvalidLoginMessage = "Invalid staff number or password";

    // Every permission except the zero "no permission" value, in number order.
    private static readonly LegacyPermission[] AllPermissions =
        Enum.GetValues<LegacyPermission>().Where(p => p != default).ToArray();

    /// <summary>
    /// Needs no database, so it never fails. The message carries the count, for example "42
    /// permissions" for a 42-member catalogue.
    /// </summary>
    public SecurityPermissionsResponse GetPermissionsCatalogAsync()
    {
        var permissions = AllPermissions.Select(ToItem).ToList();
        return new SecurityPermissionsResponse
        {
            Success = true,
            Message = $"{permissions.Count} permissions",
            Permissions = permissions
        };
    }

    public SecurityGroupsResponse GetGroupsAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var response = new SecurityGroupsResponse { ShopfrontId = shopfrontId, ShopfrontName = GetShopfrontName(shopfrontId) };
        try
        {
            var groups = SecurityDbHelper.GetGroupsAsync(shopfrontId, cancellationToken);
            var staffGroups = SecurityDbHelper.GetStaffGroupsAsync(shopfrontId, cancellationToken);

            // For each group, granted is the catalogue minus the decoded restricted set, in
            // catalogue order. With a five-permission catalogue and two restricted, the group
            // lists three granted and two restricted.
            response.Groups = groups.Select(g =>
            {
                // A null permissions column is decoded as an empty string.
                var restricted = LegacySecurityHelper.GetRestrictedPermissions(g.EncryptedPermissions ?? "");
                return new SecurityGroupItem
                {
                    GroupId = g.GroupId,
                    Name = LegacySecurityHelper.Decrypt(g.EncryptedName ?? ""),
                    Abbreviation = LegacySecurityHelper.Decrypt(g.EncryptedAbbreviation ?? ""),
                    Description = LegacySecurityHelper.Decrypt(g.EncryptedDescription ?? ""),
                    DateModified = g.DateModified,
                    GrantedPermissions = AllPermissions.Except(restricted).Select(ToItem).ToList(),
                    RestrictedPermissions = restricted.Select(ToItem).ToList()
                };
            }).ToList();
            response.GroupCount = response.Groups.Count;
            response.SecurityEnabled = IsSecurityEnabled(groups, staffGroups);
            response.Success = true;
            response.Message = $"Retrieved {response.GroupCount} groups";
        }
        catch (Exception ex)
        {
            // Success stays false here, and Groups keeps whatever was set before the throw.
            // ShopfrontId and ShopfrontName are already filled.
            response.Message = Fail(ex, "groups", shopfrontId);
        }
        return response;
    }

    public SecurityStaffResponse GetStaffAsync(string shopfrontId, CancellationToken cancellationToken = default)
    {
        var response = new SecurityStaffResponse { ShopfrontId = shopfrontId, ShopfrontName = GetShopfrontName(shopfrontId) };
        try
        {
            var staff = SecurityDbHelper.GetStaffAsync(shopfrontId, cancellationToken);
            var groups = SecurityDbHelper.GetGroupsAsync(shopfrontId, cancellationToken);
            var staffGroups = SecurityDbHelper.GetStaffGroupsAsync(shopfrontId, cancellationToken);
            var passwords = SecurityDbHelper.GetStaffPasswordMapAsync(shopfrontId, cancellationToken);

            // A staff member counts as having a password when the password map holds an entry for
            // their id, whatever that entry's value.
            response.Staff = staff.Select(s => ToItem(s, staffGroups, passwords.ContainsKey(s.StaffId))).ToList();
            response.StaffCount = response.Staff.Count;
            // Staff linked to at least one group. This can be lower than StaffCount.
            response.AssignedCount = response.Staff.Count(s => s.IsAssigned);
            response.SecurityEnabled = IsSecurityEnabled(groups, staffGroups);
            response.Success = true;
            response.Message = $"Retrieved {response.StaffCount} staff";
        }
        catch (Exception ex)
        {
            response.Message = Fail(ex, "staff", shopfrontId);
        }
        return response;
    }

    public SecurityStaffDetailResponse GetStaffByIdAsync(string shopfrontId, int staffId, CancellationToken cancellationToken = default)
    {
        var response = new SecurityStaffDetailResponse { ShopfrontId = shopfrontId, ShopfrontName = GetShopfrontName(shopfrontId) };
        try
        {
            // All of the shopfront's staff are read and filtered in memory. An unknown id leaves
            // row null, which FillDetail turns into the not-found message.
            var row = SecurityDbHelper.GetStaffAsync(shopfrontId, cancellationToken).FirstOrDefault(s => s.StaffId == staffId);
            FillDetail(response, shopfrontId, row, $"Staff {staffId} not found", cancellationToken);
        }
        catch (Exception ex)
        {
            response.Message = Fail(ex, "staff detail", shopfrontId);
        }
        return response;
    }

    public SecurityStaffDetailResponse GetStaffByBarcodeAsync(string shopfrontId, string barcode, CancellationToken cancellationToken = default)
    {
        var response = new SecurityStaffDetailResponse { ShopfrontId = shopfrontId, ShopfrontName = GetShopfrontName(shopfrontId) };
        try
        {
            var row = SecurityDbHelper.GetStaffByBarcodeAsync(shopfrontId, barcode, cancellationToken);
            FillDetail(response, shopfrontId, row, $"No staff with barcode '{barcode}'", cancellationToken);
        }
        catch (Exception ex)
        {
            response.Message = Fail(ex, "staff by barcode", shopfrontId);
        }
        return response;
    }

    /// <summary>
    /// Signs a staff member in by staff number (Staff.barcode) and password. A stored password is
    /// checked with LegacySecurityHelper.VerifyPasswordSecure (case-insensitive); staff without a
    /// stored password sign in with an empty one. An unknown staff number and a wrong password get
    /// the same message.
    /// </summary>
    public SecurityAuthResponse AuthenticateAsync(string shopfrontId, string? staffNo, string? password, CancellationToken cancellationToken = default)
    {
        var response = new SecurityAuthResponse();
        // A null, empty or whitespace number is refused before any database read, with Success
        // false and Staff null.
        if (string.IsNullOrWhiteSpace(staffNo))
        {
            response.Message = "Staff number is required";
            return response;
        }

        try
        {
            // The null-forgiving operator is sound here because the check above returned on null.
            var row = SecurityDbHelper.GetStaffByBarcodeAsync(shopfrontId, staffNo!, cancellationToken);
            if (row == null)
            {
                Logger.LogWarning($"[Security] Sign-in refused: unknown staff number at shopfront {shopfrontId}");
                response.Message = InvalidLoginMessage;
                return response;
            }

            var stored = SecurityDbHelper.GetStaffPasswordAsync(shopfrontId, row.StaffId, cancellationToken);
            // With no stored password, only a null or empty password passes. With one stored, the
            // given password (null read as "") is verified against it.
            bool passwordOk = string.IsNullOrEmpty(stored)
                ? string.IsNullOrEmpty(password)
                : LegacySecurityHelper.VerifyPasswordSecure(password ?? "", stored!);
            if (!passwordOk)
            {
                Logger.LogWarning($"[Security] Sign-in refused: wrong password for staff {row.StaffId} at shopfront {shopfrontId}");
                response.Message = InvalidLoginMessage;
                return response;
            }

            var groups = SecurityDbHelper.GetGroupsAsync(shopfrontId, cancellationToken);
            var staffGroups = SecurityDbHelper.GetStaffGroupsAsync(shopfrontId, cancellationToken);
            response.Staff = ToItem(row, staffGroups, !string.IsNullOrEmpty(stored));
            // Both properties point to the same list instance, so a change to one shows in the
            // other.
            response.GroupIds = response.Staff.GroupIds;
            response.SecurityEnabled = IsSecurityEnabled(groups, staffGroups);
            // Appends to the reply's lists, which start empty.
            FillPermissions(response.GroupIds, groups, response.GrantedPermissions, response.RestrictedPermissions);
            response.Success = true;
            response.Message = "Authenticated";
            Logger.Log($"[Security] Staff {row.StaffId} signed in at shopfront {shopfrontId}");
        }
        catch (Exception ex)
        {
            response.Message = Fail(ex, "authentication", shopfrontId);
        }
        return response;
    }

    /// <summary>
    /// With no row, only the message is set: Success stays false and Staff stays null.
    /// </summary>
    private static void FillDetail(SecurityStaffDetailResponse response, string shopfrontId, SecurityStaffRow? row, string notFoundMessage, CancellationToken cancellationToken)
    {
        if (row == null)
        {
            response.Message = notFoundMessage;
            return;
        }

        var groups = SecurityDbHelper.GetGroupsAsync(shopfrontId, cancellationToken);
        var staffGroups = SecurityDbHelper.GetStaffGroupsAsync(shopfrontId, cancellationToken);
        // Here HasPassword means a non-empty stored password.
        var stored = SecurityDbHelper.GetStaffPasswordAsync(shopfrontId, row.StaffId, cancellationToken);

        response.Staff = ToItem(row, staffGroups, !string.IsNullOrEmpty(stored));
        response.GroupIds = response.Staff.GroupIds;
        response.SecurityEnabled = IsSecurityEnabled(groups, staffGroups);
        FillPermissions(response.GroupIds, groups, response.GrantedPermissions, response.RestrictedPermissions);
        response.Success = true;
        response.Message = "Staff found";
    }

    /// <summary>
    /// A staff member has what any of their groups grants: a permission is restricted only when
    /// every one of their groups restricts it, so staff in no group are restricted in nothing.
    /// </summary>
    private static void FillPermissions(List<int> groupIds, List<SecurityGroupRow> groups,
        List<SecurityPermissionItem> granted, List<SecurityPermissionItem> restricted)
    {
        // Uses only groups that are both in the shopfront's Groups rows and among the staff
        // member's ids. A linked id with no group row adds nothing.
        var restrictedByGroup = groups
            .Where(g => groupIds.Contains(g.GroupId))
            .Select(g => LegacySecurityHelper.GetRestrictedPermissions(g.EncryptedPermissions ?? ""))
            .ToList();
        // Intersects the groups' restricted sets. If group A restricts {1,2,3} and group B
        // restricts {2,4}, only 2 is restricted. The seed copies the first set, so the helper's
        // returned set is not changed. No groups gives an empty set, so everything is granted.
        var restrictedSet = restrictedByGroup.Count == 0
            ? new HashSet<LegacyPermission>()
            : restrictedByGroup.Skip(1).Aggregate(new HashSet<LegacyPermission>(restrictedByGroup[0]), (set, next) => { set.IntersectWith(next); return set; });

        // Each catalogue permission lands in exactly one of the two lists, in catalogue order.
        foreach (var permission in AllPermissions)
        {
            (restrictedSet.Contains(permission) ? restricted : granted).Add(ToItem(permission));
        }
    }

    /// <summary>
    /// Groups alone, with no staff linked to any of them, still read as disabled.
    /// </summary>
    private static bool IsSecurityEnabled(List<SecurityGroupRow> groups, List<SecurityStaffGroupRow> staffGroups)
        => groups.Count > 0 && staffGroups.Count > 0;

    private static SecurityStaffItem ToItem(SecurityStaffRow row, List<SecurityStaffGroupRow> staffGroups, bool hasPassword)
    {
        // Distinct drops repeated links, keeping the first-seen order. An empty result makes
        // IsAssigned false.
        var groupIds = staffGroups.Where(sg => sg.StaffId == row.StaffId).Select(sg => sg.GroupId).Distinct().ToList();
        return new SecurityStaffItem
        {
            StaffId = row.StaffId,
            StaffNo = row.StaffNo,
            GivenNames = row.GivenNames,
            Surname = row.Surname,
            DocketName = row.DocketName,
            IsAssigned = groupIds.Count > 0,
            HasPassword = hasPassword,
            GroupIds = groupIds
        };
    }

    private static SecurityPermissionItem ToItem(LegacyPermission permission)
    {
        // Values come from Enum.GetValues, so each has a member name. A name with no underscore
        // becomes its own Group, for example "Admin" gives "Admin".
        var name = permission.ToString();
        return new SecurityPermissionItem
        {
            PermissionId = (int)permission,
            Name = name,
            Group = name.Split('_')[0]
        };
    }

    /// <summary>
    /// Gives null when the id is not among the configured shopfronts. If ids repeat, the first
    /// match is used.
    /// </summary>
    private static string? GetShopfrontName(string shopfrontId)
        => AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.Name;

    private static string Fail(Exception ex, string what, string shopfrontId)
    {
        Logger.LogError(ex, $"[Security] Error reading {what} for shopfront {shopfrontId}");
        // A missing database file gets a fixed message. Any other error passes its exception text
        // on to the caller.
        return ex is FileNotFoundException ? "Shopfront database not found" : $"Error reading {what}: {ex.Message}";
    }
}
