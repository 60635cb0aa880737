/*
 * Request and response shapes for device pairing, a generic envelope, staff security, shopfront
 * configuration, and stock lookup and activity. Pairing and envelope types carry no attributes, so
 * their wire names follow the serializer options. The security, tax, config and stock types pin
 * names with JsonPropertyName, mostly in snake_case. StockLookupRequest and StockLookupResponse
 * use camelCase instead, so clients must match each type's own spelling. Most list properties
 * start as empty lists; StockLookupResponse.Items stays null until set.
 */
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
    public class PairRequest
    {
        /// <summary>
        /// The six-character code shown in the server window; it is valid for five minutes.
        /// </summary>
        public string? PairingCode { get; set; }
        public string? DeviceName { get; set; }
        /// <summary>
        /// Defaults to "Mobile" when not sent.
        /// </summary>
        public string? DeviceType { get; set; }
    }

    /// <summary>
    /// Data is typed object, so System.Text.Json reads it into a JsonElement. Callers must then
    /// deserialize that element into a concrete type.
    /// </summary>
    public class ApiRequest
    {
        public object? Data { get; set; }
    }

    /// <summary>
    /// On output, the runtime type of Data decides what is written. Status is a free string rather
    /// than a bool like the Success flags elsewhere.
    /// </summary>
    public class ApiResponse
    {
        public string? Status { get; set; }
        public object? Data { get; set; }
    }

    /// <summary>
    /// Every field but Success is nullable, so a response can hold just Success and a Message.
    /// </summary>
    public class PairResponse
    {
        public bool Success { get; set; }
        public string? ApiKey { get; set; }
        public string? DeviceId { get; set; }
        public string? CashDrawer { get; set; }
        public string? Message { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>
    /// One staff member as the security responses carry it. HasPassword is only a flag; no password
    /// value is part of the shape.
    /// </summary>
    public class SecurityStaffItem
    {
        [JsonPropertyName("staff_id")]
        public int StaffId { get; set; }

        [JsonPropertyName("staff_no")]
        public string? StaffNo { get; set; }

        [JsonPropertyName("given_names")]
        public string? GivenNames { get; set; }

        [JsonPropertyName("surname")]
        public string? Surname { get; set; }

        [JsonPropertyName("docket_name")]
        public string? DocketName { get; set; }

        [JsonPropertyName("is_assigned")]
        public bool IsAssigned { get; set; }

        [JsonPropertyName("has_password")]
        public bool HasPassword { get; set; }

        /// <summary>
        /// Starts empty, so a staff entry with no groups writes group_ids as [].
        /// </summary>
        [JsonPropertyName("group_ids")]
        public List<int> GroupIds { get; set; } = [];
    }

    /// <summary>
    /// Mixes camelCase shopfront names with snake_case elsewhere, so the attribute names must be
    /// kept exactly as written.
    /// </summary>
    public class SecurityGroupsResponse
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

        /// <summary>
        /// Set separately from Groups; nothing in this type keeps it equal to the list length.
        /// </summary>
        [JsonPropertyName("group_count")]
        public int GroupCount { get; set; }

        [JsonPropertyName("groups")]
        public List<SecurityGroupItem> Groups { get; set; } = [];
    }

    /// <summary>
    /// Same header as SecurityGroupsResponse. staff_count and assigned_count are separate ints
    /// beside the staff list and are not derived from it here.
    /// </summary>
    public class SecurityStaffResponse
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

        [JsonPropertyName("staff_count")]
        public int StaffCount { get; set; }

        [JsonPropertyName("assigned_count")]
        public int AssignedCount { get; set; }

        [JsonPropertyName("staff")]
        public List<SecurityStaffItem> Staff { get; set; } = [];
    }

    /// <summary>
    /// Staff is nullable while the group and permission lists start empty. A response without a
    /// staff member therefore still has non-null lists.
    /// </summary>
    public class SecurityAuthResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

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
    /// Every field is nullable, including percentage and tax_type, so missing values stay null
    /// instead of zero.
    /// </summary>
    public class TaxCodeItem
    {
        [JsonPropertyName("code")]
        public string? Code { get; set; }

        [JsonPropertyName("export")]
        public string? Export { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("percentage")]
        public double? Percentage { get; set; }

        [JsonPropertyName("tax_type")]
        public int? TaxType { get; set; }

        [JsonPropertyName("sales_ac")]
        public string? SalesAc { get; set; }

        [JsonPropertyName("goods_ac")]
        public string? GoodsAc { get; set; }

        [JsonPropertyName("tax_id")]
        public int? TaxId { get; set; }

        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }
    }

    /// <summary>
    /// auto_charge_sale is a plain bool, while its stock and percent values are nullable; the tax
    /// code table is nested and starts empty.
    /// </summary>
    public class ShopfrontConfig
    {
        [JsonPropertyName("sales_custom")]
        public string? SalesCustom { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("reminder")]
        public string? Reminder { get; set; }

        [JsonPropertyName("auto_charge_sale")]
        public bool AutoChargeSale { get; set; }

        [JsonPropertyName("auto_charge_sale_stock")]
        public int? AutoChargeSaleStock { get; set; }

        [JsonPropertyName("auto_charge_sale_percent")]
        public double? AutoChargeSalePercent { get; set; }

        [JsonPropertyName("tax_codes")]
        public List<TaxCodeItem> TaxCodes { get; set; } = [];
    }

    /// <summary>
    /// Holds only stock_id, which deserializes as zero when omitted.
    /// </summary>
    public class StockActivityRequest
    {
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
    }

    /// <summary>
    /// Quantity is a double and TranId a plain int, so both are always written. last_date is the
    /// only nullable non-string value.
    /// </summary>
    public class StockActivityItem
    {
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        [JsonPropertyName("transaction")]
        public string? Transaction { get; set; }

        [JsonPropertyName("transaction_desc")]
        public string? TransactionDesc { get; set; }

        [JsonPropertyName("tran_id")]
        public int TranId { get; set; }

        [JsonPropertyName("last_date")]
        public DateTime? LastDate { get; set; }

        [JsonPropertyName("quantity")]
        public double Quantity { get; set; }
    }

    /// <summary>
    /// camelCase names, unlike the other stock types. PageSize defaults to 5000, as on
    /// CustomerLookupRequest, and there is no address switch.
    /// </summary>
    public class StockLookupRequest
    {
        [JsonPropertyName("lastSyncTimestamp")]
        public DateTime? LastSyncTimestamp { get; set; }

        [JsonPropertyName("afterStockId")]
        public int? AfterStockId { get; set; }

        [JsonPropertyName("pageSize")]
        public int PageSize { get; set; } = 5000;
    }

    /// <summary>
    /// Uses shopfront_id in snake_case, whereas StockLookupResponse and the security responses use
    /// shopfrontId.
    /// </summary>
    public class StockActivityResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfront_id")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        [JsonPropertyName("activities")]
        public List<StockActivityItem> Activities { get; set; } = [];
    }

    /// <summary>
    /// Mirrors CustomerLookupResponse, camelCase like StockLookupRequest; the items keep
    /// StockItem's snake_case names.
    /// </summary>
    public class StockLookupResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfrontId")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("shopfrontName")]
        public string? ShopfrontName { get; set; }

        /// <summary>
        /// The device sends this back as lastSyncTimestamp on its next delta request.
        /// </summary>
        [JsonPropertyName("syncTimestamp")]
        public DateTime SyncTimestamp { get; set; }

        [JsonPropertyName("isDeltaSync")]
        public bool IsDeltaSync { get; set; }

        /// <summary>
        /// totalItems, itemCount and totalPages are plain ints that default to zero; this type does
        /// not compute them from the items.
        /// </summary>
        [JsonPropertyName("totalItems")]
        public int TotalItems { get; set; }

        [JsonPropertyName("itemCount")]
        public int ItemCount { get; set; }

        [JsonPropertyName("totalPages")]
        public int TotalPages { get; set; }

        [JsonPropertyName("hasMore")]
        public bool HasMore { get; set; }

        /// <summary>
        /// Feed this into afterStockId for the next page while hasMore is true.
        /// </summary>
        [JsonPropertyName("lastStockId")]
        public int? LastStockId { get; set; }

        /// <summary>
        /// The only list in these responses that has no empty-list default.
        /// </summary>
        [JsonPropertyName("items")]
        public List<StockItem>? Items { get; set; }

        /// <summary>
        /// stock1 through customer3 are free strings with the same five names as on
        /// CustomerLookupResponse.
        /// </summary>
        [JsonPropertyName("stock1")]
        public string? Stock1 { get; set; }

        [JsonPropertyName("stock2")]
        public string? Stock2 { get; set; }

        [JsonPropertyName("customer1")]
        public string? Customer1 { get; set; }

        [JsonPropertyName("customer2")]
        public string? Customer2 { get; set; }

        [JsonPropertyName("customer3")]
        public string? Customer3 { get; set; }
    }
}
