/*
 * Defines the JSON shapes for stock items and the requests and responses around them: reading
 * items with pricing, promotion, package and serial data, updating items, committing serial
 * numbers, syncing stock ids by range, and reporting picture uploads and last sold prices. Each
 * type is a plain class of settable properties with no logic. System.Text.Json maps every property
 * to the key in its JsonPropertyName attribute, mostly snake_case, so renaming a C# property is
 * harmless but changing an attribute string changes the wire format. StockItem nests PricingRules,
 * PricingGrades, PromotionInfo, PackageComponent and SerialNumberItem, and StockUpdateItem reuses
 * PricingRules.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
    /// <summary>
    /// Stock item with RMA-compatible JSON property names.
    /// </summary>
    public class StockItem
    {
        /// <summary>
        /// A plain int, so a payload without stock_id deserializes to 0 instead of failing. The
        /// same holds for every non-nullable int and double in these types, and missing bools
        /// become false.
        /// </summary>
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        /// <summary>
        /// A missing key or a JSON null leaves this null. The nullable annotation only affects
        /// compile-time checks.
        /// </summary>
        [JsonPropertyName("barcode")]
        public string? Barcode { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("dept_name")]
        public string? DeptName { get; set; }

        /// <summary>
        /// Nullable, unlike StockId, so a missing department stays null and can be told apart from
        /// a department id of 0.
        /// </summary>
        [JsonPropertyName("dept_id")]
        public int? DeptId { get; set; }

        [JsonPropertyName("custom1")]
        public string? Custom1 { get; set; }

        [JsonPropertyName("custom2")]
        public string? Custom2 { get; set; }

        [JsonPropertyName("cat1")]
        public string? Cat1 { get; set; }

        [JsonPropertyName("cat2")]
        public string? Cat2 { get; set; }

        [JsonPropertyName("cat3")]
        public string? Cat3 { get; set; }

        [JsonPropertyName("supplier")]
        public string? Supplier { get; set; }

        /// <summary>
        /// Cost and Sell are nullable doubles, so null (key absent or null) stays distinct from a
        /// real price of 0.
        /// </summary>
        [JsonPropertyName("cost")]
        public double? Cost { get; set; }

        [JsonPropertyName("sell")]
        public double? Sell { get; set; }

        /// <summary>
        /// This flag and the ones below are non-nullable, so an omitted key reads as false and
        /// cannot be told apart from an explicit false.
        /// </summary>
        [JsonPropertyName("inactive")]
        public bool Inactive { get; set; }

        [JsonPropertyName("allow_fractions")]
        public bool AllowFractions { get; set; }

        [JsonPropertyName("allow_renaming")]
        public bool AllowRenaming { get; set; }

        [JsonPropertyName("package")]
        public double? Package { get; set; }

        [JsonPropertyName("longdesc")]
        public string? LongDesc { get; set; }

        [JsonPropertyName("goods_tax")]
        public string? GoodsTax { get; set; }

        [JsonPropertyName("sales_tax")]
        public string? SalesTax { get; set; }

        /// <summary>
        /// The quantity fields are doubles rather than integers, so fractional amounts survive
        /// serialization. AllowFractions is carried as a separate flag beside them.
        /// </summary>
        [JsonPropertyName("quantity")]
        public double? Quantity { get; set; }

        [JsonPropertyName("layby_qty")]
        public double? LaybyQty { get; set; }

        [JsonPropertyName("salesorder_qty")]
        public double? SalesOrderQty { get; set; }

        [JsonPropertyName("purchaseorder_qty")]
        public double? PurchaseOrderQty { get; set; }

        [JsonPropertyName("cso_qty")]
        public double? CsoQty { get; set; }

        /// <summary>
        /// DateCreated and DateModified are DateTime values that System.Text.Json reads and writes
        /// as ISO 8601 text. Text in any other format makes deserialization throw.
        /// </summary>
        [JsonPropertyName("date_created")]
        public DateTime? DateCreated { get; set; }

        [JsonPropertyName("track_serial")]
        public bool TrackSerial { get; set; }

        [JsonPropertyName("static_quantity")]
        public bool StaticQuantity { get; set; }

        [JsonPropertyName("order_threshold")]
        public double? OrderThreshold { get; set; }

        [JsonPropertyName("order_quantity")]
        public double? OrderQuantity { get; set; }

        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }

        [JsonPropertyName("freight")]
        public double? Freight { get; set; }

        [JsonPropertyName("tare_weight")]
        public double? TareWeight { get; set; }

        [JsonPropertyName("unit_of_measure")]
        public string? UnitOfMeasure { get; set; }

        [JsonPropertyName("weighted")]
        public bool Weighted { get; set; }

        [JsonPropertyName("sales_prompt")]
        public string? SalesPrompt { get; set; }

        [JsonPropertyName("picture_file_name")]
        public string? PictureFileName { get; set; }

        [JsonPropertyName("thumbnail_url")]
        public string? ThumbnailUrl { get; set; }

        [JsonPropertyName("picture_url")]
        public string? PictureUrl { get; set; }

        /// <summary>
        /// Kept as a string, not a DateTime, so the producer's text passes through unparsed and no
        /// date format is enforced here.
        /// </summary>
        [JsonPropertyName("last_sale_date")]
        public string? LastSaleDate { get; set; }

        /// <summary>
        /// A nested object whose keys are PascalCase (see PricingRules), unlike the snake_case keys
        /// around it.
        /// </summary>
        [JsonPropertyName("pricing_rules")]
        public PricingRules? PricingRules { get; set; }

        /// <summary>
        /// IsPackage, the Package number and PackageComponents are separate properties, and nothing
        /// in this class keeps the three consistent.
        /// </summary>
        [JsonPropertyName("is_package")]
        public bool IsPackage { get; set; }

        [JsonPropertyName("package_components")]
        public List<PackageComponent>? PackageComponents { get; set; }

        // Pricing outputs
        [JsonPropertyName("cost_ex")]
        public double? CostEx { get; set; }

        /// <summary>
        /// The ex and inc variants are independent nullable values. The class does no calculation
        /// between them or from Cost and Sell.
        /// </summary>
        [JsonPropertyName("cost_inc")]
        public double? CostInc { get; set; }

        [JsonPropertyName("sell_ex")]
        public double? SellEx { get; set; }

        [JsonPropertyName("sell_inc")]
        public double? SellInc { get; set; }

        /// <summary>
        /// Three PricingGrades blocks of the same shape, one per level named in their keys. Each
        /// holds a default value and values for grades A to D.
        /// </summary>
        [JsonPropertyName("pricing_grades_stock")]
        public PricingGrades? PricingGradesStock { get; set; }

        [JsonPropertyName("pricing_grades_categories")]
        public PricingGrades? PricingGradesCategories { get; set; }

        [JsonPropertyName("pricing_grades_global")]
        public PricingGrades? PricingGradesGlobal { get; set; }

        /// <summary>
        /// The flag and the nullable Promotion object are set independently, so Promotion can still
        /// be null when the flag is true.
        /// </summary>
        [JsonPropertyName("is_on_promotion")]
        public bool IsOnPromotion { get; set; }

        [JsonPropertyName("promotion")]
        public PromotionInfo? Promotion { get; set; }

        // Serial numbers
        [JsonPropertyName("serial_numbers")]
        public List<SerialNumberItem>? SerialNumbers { get; set; }
    }

    /// <summary>
    /// Request to commit serial numbers for a stock movement.
    /// </summary>
    public class CommitSerialNumbersRequest
    {
        /// <summary>Stock ID</summary>
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        /// <summary>Transaction type: purchase | credit | invoice | layby | cso | …</summary>
        [JsonPropertyName("tran_type")]
        public string? TranType { get; set; }

        /// <summary>Document ID (e.g. purchase_id, invoice_id)</summary>
        [JsonPropertyName("type_id")]
        public int TypeId { get; set; }

        /// <summary>Line ID within the document</summary>
        [JsonPropertyName("type_line_id")]
        public int TypeLineId { get; set; }

        /// <summary>
        /// List of serial numbers to commit.
        /// </summary>
        [JsonPropertyName("serial_numbers")]
        public List<CommitSerialNumberItem>? SerialNumbers { get; set; }
    }

    /// <summary>
    /// Request to update master StockItem records.
    /// </summary>
    public class StockUpdateRequest
    {
        /// <summary>
        /// Starts as an empty list, so a request body without an items key yields zero items rather
        /// than a null list.
        /// </summary>
        [JsonPropertyName("items")]
        public List<StockUpdateItem> Items { get; set; } = new();
    }

    /// <summary>
    /// Individual stock update item.
    /// </summary>
    public class StockUpdateItem
    {
        /// <summary>
        /// Non-nullable, so an item sent without stock_id arrives with 0.
        /// </summary>
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
        
        /// <summary>
        /// Every field after StockId is nullable, so an omitted key arrives as null and stays
        /// distinguishable from an empty string or a price of 0.
        /// </summary>
        [JsonPropertyName("description")]
        public string? Description { get; set; }
        
        [JsonPropertyName("sell")]
        public double? Sell { get; set; }
        
        [JsonPropertyName("custom1")]
        public string? Custom1 { get; set; }
        
        [JsonPropertyName("custom2")]
        public string? Custom2 { get; set; }
        
        [JsonPropertyName("longdesc")]
        public string? LongDesc { get; set; }
        
        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }
        
        /// <summary>
        /// The same PricingRules type that StockItem carries, so a rules block read from an item
        /// has the shape this update expects.
        /// </summary>
        [JsonPropertyName("pricing_rules")]
        public PricingRules? PricingRules { get; set; }
    }

    /// <summary>
    /// Pairs an int rule with a double value for the default and for each of A to D. Its JSON keys
    /// are PascalCase and match the C# names, except date_modified.
    /// </summary>
    public class PricingRules
    {
        /// <summary>
        /// The rule fields are non-nullable ints, so a missing key becomes 0.
        /// </summary>
        [JsonPropertyName("DefaultRule")]
        public int DefaultRule { get; set; }

        [JsonPropertyName("RuleA")]
        public int RuleA { get; set; }

        [JsonPropertyName("RuleB")]
        public int RuleB { get; set; }

        [JsonPropertyName("RuleC")]
        public int RuleC { get; set; }

        [JsonPropertyName("RuleD")]
        public int RuleD { get; set; }

        [JsonPropertyName("DefaultValue")]
        public double DefaultValue { get; set; }

        [JsonPropertyName("ValueA")]
        public double ValueA { get; set; }

        [JsonPropertyName("ValueB")]
        public double ValueB { get; set; }

        [JsonPropertyName("ValueC")]
        public double ValueC { get; set; }

        [JsonPropertyName("ValueD")]
        public double ValueD { get; set; }

        /// <summary>
        /// The only nullable member here, so the modification date can be absent while every rule
        /// and value still holds a number.
        /// </summary>
        [JsonPropertyName("date_modified")]
        public DateTime? DateModified { get; set; }
    }

    /// <summary>
    /// Values for the default and for grades A to D, all nullable and keyed in camelCase. With
    /// default serializer options an unset grade is written as null rather than 0.
    /// </summary>
    public class PricingGrades
    {
        [JsonPropertyName("default")]
        public double? Default { get; set; }

        [JsonPropertyName("gradeA")]
        public double? GradeA { get; set; }

        [JsonPropertyName("gradeB")]
        public double? GradeB { get; set; }

        [JsonPropertyName("gradeC")]
        public double? GradeC { get; set; }

        [JsonPropertyName("gradeD")]
        public double? GradeD { get; set; }
    }

    /// <summary>
    /// Promotion details attached to a StockItem. StartDate and EndDate are nullable so either
    /// bound can be left out, while the pricing numbers default to 0 when missing.
    /// </summary>
    public class PromotionInfo
    {
        [JsonPropertyName("promotion_id")]
        public int PromotionId { get; set; }

        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("start_date")]
        public DateTime? StartDate { get; set; }

        [JsonPropertyName("end_date")]
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// An int code paired with PricingValue. This type does not define what each code means.
        /// </summary>
        [JsonPropertyName("pricing_type")]
        public int PricingType { get; set; }

        [JsonPropertyName("pricing_value")]
        public double PricingValue { get; set; }

        [JsonPropertyName("promotion_rrp")]
        public double PromotionRRP { get; set; }

        /// <summary>
        /// A separate value from StockItem.SellInc, and nothing here keeps the two in step.
        /// </summary>
        [JsonPropertyName("original_sell_inc")]
        public double OriginalSellInc { get; set; }
    }

    /// <summary>
    /// Metadata for stock sync operations.
    /// Returns count, min_id, max_id, and id checksum.
    /// </summary>
    public class StockSyncMetadata
    {
        /// <summary>
        /// All four fields are non-nullable numbers that default to 0, so a metadata object with
        /// absent keys looks the same as one holding zeros.
        /// </summary>
        [JsonPropertyName("count")]
        public int Count { get; set; }

        [JsonPropertyName("min_stock_id")]
        public int MinStockId { get; set; }

        [JsonPropertyName("max_stock_id")]
        public int MaxStockId { get; set; }

        [JsonPropertyName("id_checksum")]
        public long IdChecksum { get; set; }
    }

    /// <summary>
    /// Request for stock IDs range.
    /// </summary>
    public class StockIdsRangeRequest
    {
        /// <summary>
        /// Both bounds are plain ints that default to 0 when omitted. This class does not check
        /// that FromStockId is no greater than ToStockId.
        /// </summary>
        [JsonPropertyName("from_stock_id")]
        public int FromStockId { get; set; }

        [JsonPropertyName("to_stock_id")]
        public int ToStockId { get; set; }
    }

    /// <summary>
    /// Result of a stock update: rows changed, ids not found and non-positive ids skipped.
    /// </summary>
    public class StockUpdateResponse
    {
        /// <summary>
        /// Success and Message form the status pair repeated on each response type in this file.
        /// </summary>
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Updated, Missing and Skipped are separate counts, and nothing in the class requires them
        /// to add up to the number of items sent.
        /// </summary>
        [JsonPropertyName("updated")]
        public int Updated { get; set; }

        [JsonPropertyName("missing")]
        public int Missing { get; set; }

        [JsonPropertyName("skipped")]
        public int Skipped { get; set; }
    }

    /// <summary>
    /// Result of a picture upload, with signed URLs named as on StockItem.
    /// </summary>
    public class StockImageUploadResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        /// <summary>
        /// StockId names the item the picture belongs to. The file name and both URLs are nullable,
        /// so a reply can leave them out.
        /// </summary>
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        [JsonPropertyName("picture_file_name")]
        public string? PictureFileName { get; set; }

        [JsonPropertyName("thumbnail_url")]
        public string? ThumbnailUrl { get; set; }

        [JsonPropertyName("picture_url")]
        public string? PictureUrl { get; set; }
    }

    /// <summary>
    /// Result of a last sold price lookup. StockId is non-nullable while the price is nullable, so
    /// a reply still names the item when there is no price.
    /// </summary>
    public class LastSoldPriceResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        /// <summary>
        /// Null when the item has never been sold.
        /// </summary>
        [JsonPropertyName("last_sold_price")]
        public double? LastSoldPrice { get; set; }
    }

    /// <summary>
    /// Wraps StockSyncMetadata with a shopfront id. Metadata is nullable, so a reply can omit it.
    /// </summary>
    public class StockSyncMetadataResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfront_id")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("metadata")]
        public StockSyncMetadata? Metadata { get; set; }
    }

    /// <summary>
    /// Stock ids found in a range; the bounds repeat the request's.
    /// </summary>
    public class StockIdsRangeResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }

        [JsonPropertyName("shopfront_id")]
        public string? ShopfrontId { get; set; }

        [JsonPropertyName("from_stock_id")]
        public int FromStockId { get; set; }

        [JsonPropertyName("to_stock_id")]
        public int ToStockId { get; set; }

        /// <summary>
        /// Starts empty, so a reply without a stock_ids key reads as no ids rather than a null
        /// list.
        /// </summary>
        [JsonPropertyName("stock_ids")]
        public List<int> StockIds { get; set; } = new();

        /// <summary>
        /// Set independently of StockIds; nothing here ties it to StockIds.Count.
        /// </summary>
        [JsonPropertyName("count")]
        public int Count { get; set; }
    }

    /// <summary>
    /// An available serial unit of a stock item.
    /// </summary>
    public class SerialNumberItem
    {
        /// <summary>
        /// Non-nullable here, unlike CommitSerialNumberItem.SerialAuditId, so a missing key reads
        /// as 0.
        /// </summary>
        [JsonPropertyName("serialaudit_id")]
        public int SerialAuditId { get; set; }

        [JsonPropertyName("number")]
        public string? Number { get; set; }

        /// <summary>
        /// Kept as text, not DateTime, so no date format is checked when it is read.
        /// </summary>
        [JsonPropertyName("warranty_date")]
        public string? WarrantyDate { get; set; }

        /// <summary>
        /// Whole days since the unit was created.
        /// </summary>
        [JsonPropertyName("age")]
        public int Age { get; set; }
    }

    /// <summary>
    /// A component of a package item; SellInc is the price stored on the package row.
    /// </summary>
    public class PackageComponent
    {
        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        /// <summary>
        /// A double, so a package can hold fractional amounts of a component.
        /// </summary>
        [JsonPropertyName("quantity")]
        public double Quantity { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("barcode")]
        public string? Barcode { get; set; }

        [JsonPropertyName("sell_inc")]
        public double SellInc { get; set; }
    }

    /// <summary>
    /// A serial number to commit; no SerialAuditId (or one of 0 or less) means a new unit.
    /// </summary>
    public class CommitSerialNumberItem
    {
        [JsonPropertyName("number")]
        public string? Number { get; set; }

        /// <summary>
        /// int? here, unlike SerialNumberItem.SerialAuditId, so an omitted key stays null instead
        /// of becoming 0.
        /// </summary>
        [JsonPropertyName("serialaudit_id")]
        public int? SerialAuditId { get; set; }

        /// <summary>
        /// "yyyy-MM-dd"; empty or unparsable means no warranty date.
        /// </summary>
        [JsonPropertyName("warranty_date")]
        public string? WarrantyDate { get; set; }
    }
}
