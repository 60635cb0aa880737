/*
 * Plain data shapes for customer lookup, page-by-page sync, bulk create, bulk update, id ranges
 * and balances, with no behaviour of their own. A lookup request carries a timestamp, a starting
 * id and a page size. The lookup response returns a page of CustomerItem records, each with an
 * optional CustomerAddressItem list, plus counters and a last-customer id. Create and update
 * requests each wrap a list of items whose fields are mostly nullable, and each nests its own
 * address shape. No property here has a JsonPropertyName attribute, so wire names follow whatever
 * serializer options are in use, unlike the pinned names in MobileHubModels.
 */
namespace Brimevan.Rm.MobileHub.Service.Model
{
    /// <summary>
    /// Full read shape of a customer. Unlike the create and update items it carries
    /// IsBarcodePrinted, External, DateCreated and GroupEmailExclusionId. Its flags are plain bool,
    /// so a value missing from the JSON reads as false rather than null.
    /// </summary>
    public class CustomerItem
    {
        public int CustomerId { get; set; }
        public string? Barcode { get; set; }
        public int? Grade { get; set; }
        public string? Notes { get; set; }
        public string? Comments { get; set; }
        public bool Status { get; set; }
        public string? Custom1 { get; set; }
        public string? Custom2 { get; set; }
        public bool Inactive { get; set; }
        public DateTime? DateModified { get; set; }
        public string? Surname { get; set; }
        public string? GivenNames { get; set; }
        public string? Position { get; set; }
        public string? Company { get; set; }
        public string? Salutation { get; set; }
        public bool Account { get; set; }
        public int? OpenedId { get; set; }
        public int? OwnerId { get; set; }
        public double? Limit { get; set; }
        public int? Days { get; set; }
        public bool FromEOM { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public string? Abn { get; set; }
        public bool Overseas { get; set; }
        public bool External { get; set; }
        public DateTime? DateCreated { get; set; }
        public bool IsBarcodePrinted { get; set; }
        public int? DocumentDeliveryType { get; set; }
        public int? GroupEmailExclusionId { get; set; }
        /// <summary>
        /// Holds a number, not an address object.
        /// </summary>
        public int? DefaultDeliveryAddress { get; set; }
        /// <summary>
        /// Nullable, so readers must tell a null list apart from an empty one.
        /// </summary>
        public List<CustomerAddressItem>? Addresses { get; set; }
    }

    /// <summary>
    /// Shaped like StockLookupRequest, but without JSON name attributes and with an extra
    /// IncludeAddresses switch.
    /// </summary>
    public class CustomerLookupRequest
    {
        public DateTime? LastSyncTimestamp { get; set; }
        public int? AfterCustomerId { get; set; }
        /// <summary>
        /// Defaults to 5000 when the JSON omits it. A sent value replaces the default as is,
        /// including zero or a negative number, since this type sets no bounds.
        /// </summary>
        public int PageSize { get; set; } = 5000;
        /// <summary>
        /// Defaults to true, so only an explicit false in the request turns it off.
        /// </summary>
        public bool IncludeAddresses { get; set; } = true;
    }

    /// <summary>
    /// Items is nullable while TotalItems, ItemCount and TotalPages are plain ints defaulting to
    /// zero. This means an empty page still carries numeric counters.
    /// </summary>
    public class CustomerLookupResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ShopfrontId { get; set; }
        public string? ShopfrontName { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value is written as DateTime.MinValue rather than being left
        /// out.
        /// </summary>
        public DateTime SyncTimestamp { get; set; }
        public bool IsDeltaSync { get; set; }
        public int TotalItems { get; set; }
        public int ItemCount { get; set; }
        public int TotalPages { get; set; }
        public bool HasMore { get; set; }
        /// <summary>
        /// Nullable int of the same type as CustomerLookupRequest.AfterCustomerId.
        /// </summary>
        public int? LastCustomerId { get; set; }
        public List<CustomerItem>? Items { get; set; }
        /// <summary>
        /// Stock1 through Customer3 are free strings; StockLookupResponse carries the same five.
        /// </summary>
        public string? Stock1 { get; set; }
        public string? Stock2 { get; set; }
        public string? Customer1 { get; set; }
        public string? Customer2 { get; set; }
        public string? Customer3 { get; set; }
    }

    /// <summary>
    /// Items starts as an empty list, so it is not null when the JSON omits it.
    /// </summary>
    public class CustomerUpdateRequest
    {
        public List<CustomerUpdateItem> Items { get; set; } = [];
    }

    /// <summary>
    /// Partial-update shape in which CustomerId is the only non-nullable field. Every other value
    /// is nullable, so an absent field reads as null and can be told apart from false, zero or an
    /// empty string.
    /// </summary>
    public class CustomerUpdateItem
    {
        public int CustomerId { get; set; }
        public string? Surname { get; set; }
        public string? GivenNames { get; set; }
        public int? Grade { get; set; }
        public string? Company { get; set; }
        public string? Position { get; set; }
        public string? Salutation { get; set; }
        public bool? Status { get; set; }
        public string? Abn { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public bool? Account { get; set; }
        public int? OpenedId { get; set; }
        public int? OwnerId { get; set; }
        public bool? FromEOM { get; set; }
        public int? Days { get; set; }
        public double? Limit { get; set; }
        public bool? Overseas { get; set; }
        public int? DefaultDeliveryAddress { get; set; }
        public int? DocumentDeliveryType { get; set; }
        public string? Notes { get; set; }
        public string? Comments { get; set; }
        public string? Custom1 { get; set; }
        public string? Custom2 { get; set; }
        public bool? Inactive { get; set; }
        /// <summary>
        /// Accepted on update, though CustomerCreateItem has no such field.
        /// </summary>
        public DateTime? DateModified { get; set; }
        public List<CustomerAddressUpdateItem>? Addresses { get; set; }
    }

    /// <summary>
    /// Same wrapper shape as CustomerUpdateRequest; Items is non-null when omitted.
    /// </summary>
    public class CustomerCreateRequest
    {
        public List<CustomerCreateItem> Items { get; set; } = [];
    }

    /// <summary>
    /// CustomerId is nullable here, unlike on CustomerUpdateItem. Barcode may be sent, which the
    /// update item does not take.
    /// </summary>
    public class CustomerCreateItem
    {
        public int? CustomerId { get; set; }
        public string? Barcode { get; set; }
        public string? Surname { get; set; }
        public string? GivenNames { get; set; }
        public int? Grade { get; set; }
        public string? Company { get; set; }
        public string? Position { get; set; }
        public string? Salutation { get; set; }
        public bool? Status { get; set; }
        public string? Abn { get; set; }
        public string? Notes { get; set; }
        public string? Comments { get; set; }
        public string? Custom1 { get; set; }
        public string? Custom2 { get; set; }
        public bool? Inactive { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
        public bool? Account { get; set; }
        public int? OpenedId { get; set; }
        public int? OwnerId { get; set; }
        public bool? FromEOM { get; set; }
        public int? Days { get; set; }
        public double? Limit { get; set; }
        public bool? Overseas { get; set; }
        public int? DefaultDeliveryAddress { get; set; }
        public int? DocumentDeliveryType { get; set; }
        public List<CustomerAddressCreateItem>? Addresses { get; set; }
    }

    /// <summary>
    /// Batch outcome of a create. Created, Failed and AddressesCreated are counters defaulting to
    /// zero. CustomerIds, Results and FailureDetails start empty, so they serialize as [] rather
    /// than null when nothing is added.
    /// </summary>
    public class CustomerCreateResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int Created { get; set; }
        public int Failed { get; set; }
        public int AddressesCreated { get; set; }
        public List<int> CustomerIds { get; set; } = [];
        public List<CustomerCreateResult> Results { get; set; } = [];
        public List<CustomerCreateFailure> FailureDetails { get; set; } = [];
    }

    /// <summary>
    /// Per-item result whose FailureReason is nullable, whereas CustomerCreateFailure.Reason
    /// defaults to an empty string.
    /// </summary>
    public class CustomerCreateResult
    {
        /// <summary>
        /// ItemIndex and CustomerIdentifier also appear on CustomerCreateFailure, so one item can
        /// be lined up across Results and FailureDetails.
        /// </summary>
        public int ItemIndex { get; set; }
        public string? CustomerIdentifier { get; set; }
        public bool Success { get; set; }
        public int? CustomerId { get; set; }
        public string? FailureReason { get; set; }
    }

    public class CustomerCreateFailure
    {
        public int ItemIndex { get; set; }
        public string? CustomerIdentifier { get; set; }
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// MinCustomerId and MaxCustomerId are 32-bit ints, while IdChecksum is a 64-bit long.
    /// </summary>
    public class CustomerSyncMetadata
    {
        public int Count { get; set; }
        public int MinCustomerId { get; set; }
        public int MaxCustomerId { get; set; }
        public long IdChecksum { get; set; }
    }

    /// <summary>
    /// Metadata is nullable, so a response may carry only Success, Message and ShopfrontId.
    /// </summary>
    public class CustomerSyncMetadataResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ShopfrontId { get; set; }
        public CustomerSyncMetadata? Metadata { get; set; }
    }

    /// <summary>
    /// Both bounds are plain ints that default to zero when omitted. The type neither orders them
    /// nor checks that FromCustomerId is at most ToCustomerId.
    /// </summary>
    public class CustomerIdsRangeRequest
    {
        public int FromCustomerId { get; set; }
        public int ToCustomerId { get; set; }
    }

    /// <summary>
    /// Echoes the requested bounds beside Count and the id list; the list starts empty.
    /// </summary>
    public class CustomerIdsRangeResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ShopfrontId { get; set; }
        public int FromCustomerId { get; set; }
        public int ToCustomerId { get; set; }
        public int Count { get; set; }
        public List<int> CustomerIds { get; set; } = [];
    }

    /// <summary>
    /// The amounts are double, as CustomerItem.Limit is.
    /// </summary>
    public class CustomerBalanceResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? ShopfrontId { get; set; }
        public int CustomerId { get; set; }
        public double OwingAmount { get; set; }
        public double CreditLimit { get; set; }
        public double RemainingCredit { get; set; }
    }

    /// <summary>
    /// Counters for a batch update, all zero by default. Customer counts and address counts are
    /// kept apart.
    /// </summary>
    public class CustomerUpdateResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int Updated { get; set; }
        public int Missing { get; set; }
        public int Skipped { get; set; }
        public int AddressesUpdated { get; set; }
        public int AddressesMissing { get; set; }
    }

    /// <summary>
    /// Read shape of one address. AddressId and CustomerId are plain ints, and AddressNumber is
    /// nullable.
    /// </summary>
    public class CustomerAddressItem
    {
        public int AddressId { get; set; }
        public int CustomerId { get; set; }
        public int? AddressNumber { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// AddressId is a plain int here, unlike the nullable AddressId on CustomerAddressCreateItem.
    /// </summary>
    public class CustomerAddressUpdateItem
    {
        public int AddressId { get; set; }
        /// <summary>
        /// Zero or less means the address belongs to the customer it is sent under.
        /// </summary>
        public int CustomerId { get; set; }
        public int? AddressNumber { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
    }

    /// <summary>
    /// Has no CustomerId field, unlike the read and update address shapes.
    /// </summary>
    public class CustomerAddressCreateItem
    {
        /// <summary>
        /// Nullable like CustomerCreateItem.CustomerId; the new customer's id is filled in by the
        /// service.
        /// </summary>
        public int? AddressId { get; set; }
        public int? AddressNumber { get; set; }
        public string? Addr1 { get; set; }
        public string? Addr2 { get; set; }
        public string? Addr3 { get; set; }
        public string? Suburb { get; set; }
        public string? State { get; set; }
        public string? Postcode { get; set; }
        public string? Country { get; set; }
        public string? Phone { get; set; }
        public string? Fax { get; set; }
        public string? Mobile { get; set; }
        public string? Email { get; set; }
    }
}
