using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
    /// <summary>
    /// Body of the authenticate endpoint: the staff number (Staff.barcode) and the plain password.
    /// </summary>
    public class SecurityAuthRequest
    {
        [JsonPropertyName("staff_no")]
        public string? StaffNo { get; set; }

        [JsonPropertyName("password")]
        public string? Password { get; set; }
    }

    /// <summary>
    /// One staff member with the permissions of their groups; Staff is null when not found.
    /// </summary>
    public class SecurityStaffDetailResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfrontId")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("shopfrontName")]
        public string? ShopfrontName { get; set; }

        [JsonPropertyName("security_enabled")]
        public bool SecurityEnabled { get; set; }

        [JsonPropertyName("staff")]
        public SecurityStaffItem? Staff { get; set; }

        [JsonPropertyName("group_ids")]
        public List<int> GroupIds { get; set; } = [];

        [JsonPropertyName("granted_permissions")]
        public List<SecurityPermissionItem> GrantedPermissions { get; set; } = [];

        [JsonPropertyName("restricted_permissions")]
        public List<SecurityPermissionItem> RestrictedPermissions { get; set; } = [];
    }

    /// <summary>
    /// A security group from the Groups table, its text decoded, with its permissions split into
    /// granted and restricted.
    /// </summary>
    public class SecurityGroupItem
    {
        [JsonPropertyName("group_id")]
        public int GroupId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("abbreviation")]
        public string? Abbreviation { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }

        [JsonPropertyName("granted_permissions")]
        public List<SecurityPermissionItem> GrantedPermissions { get; set; } = [];

        [JsonPropertyName("restricted_permissions")]
        public List<SecurityPermissionItem> RestrictedPermissions { get; set; } = [];
    }

    /// <summary>
    /// One LegacyPermission: its number, its name and the group it belongs to (the name's prefix
    /// before the underscore, e.g. "File" for File_AccountExport).
    /// </summary>
    public class SecurityPermissionItem
    {
        [JsonPropertyName("permission_id")]
        public int PermissionId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("group")]
        public string? Group { get; set; }
    }

    /// <summary>
    /// Every permission the hub knows, for the device to name the ids it receives.
    /// </summary>
    public class SecurityPermissionsResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("permissions")]
        public List<SecurityPermissionItem> Permissions { get; set; } = [];
    }
}
