/*
 * Lists the accepted transaction type codes with a check against them, and defines a request and
 * response for paging through transactions of one type. TransactionRequest sends a type, an
 * optional last id and a page size. TransactionResponse returns a page with a count, a has-more
 * flag and a next cursor. A few properties have no JsonPropertyName, so their names come from the
 * serializer's defaults.
 */
using System;
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
    /// <summary>
    /// Valid transaction types for RMA.
    /// </summary>
    public static class TransactionTypes
    {
        /// <summary>
        /// The codes are lowercase, and IsValid lowercases its input before comparing, so they must
        /// stay lowercase to ever match.
        /// </summary>
        public const string Purchase = "purchase";
        public const string Credit = "credit";
        public const string Invoice = "invoice";
        public const string InvoicePayment = "ivpay";
        public const string Layby = "layby";
        public const string LaybyPayment = "lbpay";
        public const string SpecialOrder = "cso";
        public const string SalesOrderQuote = "soquote";
        public const string SalesOrderPayment = "sopay";

        /// <summary>
        /// The nine codes IsValid accepts. A code left out of this array is rejected even if its
        /// constant exists.
        /// </summary>
        public static readonly string[] All = {
            Purchase, Credit, Invoice, InvoicePayment, 
            Layby, LaybyPayment, SpecialOrder, 
            SalesOrderQuote, SalesOrderPayment
        };

        /// <summary>
        /// Null or whitespace-only input returns false. Otherwise the input is lowercased with the
        /// invariant culture and compared ordinally, so "INVOICE" matches "invoice" but " invoice"
        /// with a leading space does not, since nothing is trimmed.
        /// </summary>
        public static bool IsValid(string type)
        {
            return !string.IsNullOrWhiteSpace(type) && 
                   Array.Exists(All, t => t.Equals(type.ToLowerInvariant()));
        }
    }

    /// <summary>
    /// Transaction content request for GetContent operation.
    /// </summary>
    public class TransactionRequest
    {
        /// <summary>
        /// Has no JsonPropertyName, so its key follows the serializer's naming policy (the C# name
        /// under default options).
        /// </summary>
        public int CustomerId { get; set; }
        
        [JsonPropertyName("transaction_type")]
        public string? TransactionType { get; set; }
        
        [JsonPropertyName("last_id")]
        public int? LastId { get; set; }
        
        /// <summary>
        /// Defaults to 500 when the key is omitted. Nothing here bounds the value.
        /// </summary>
        [JsonPropertyName("page_size")]
        public int PageSize { get; set; } = 500;
    }

    /// <summary>
    /// Transaction response wrapper for GetContent.
    /// </summary>
    public class TransactionResponse
    {
        /// <summary>
        /// Success, Message and Data have no JsonPropertyName, so their keys follow the
        /// serializer's naming policy, unlike the snake_case fields.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        
        [JsonPropertyName("shopfront_id")]
        public string? ShopfrontId { get; set; }
        
        [JsonPropertyName("shopfront_name")]
        public string? ShopfrontName { get; set; }
        
        [JsonPropertyName("customer_id")]
        public int CustomerId { get; set; }
        
        [JsonPropertyName("transaction_type")]
        public string? TransactionType { get; set; }
        
        [JsonPropertyName("sync_timestamp")]
        public DateTime SyncTimestamp { get; set; }
        
        [JsonPropertyName("count")]
        public int Count { get; set; }
        
        [JsonPropertyName("has_more")]
        public bool HasMore { get; set; }
        
        /// <summary>
        /// A nullable int set independently of HasMore. This type does not keep the two consistent.
        /// </summary>
        [JsonPropertyName("next_cursor")]
        public int? NextCursor { get; set; }
        
        public TransactionData? Data { get; set; }
    }
}
