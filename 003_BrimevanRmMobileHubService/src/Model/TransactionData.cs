/*
 * Models a JSON payload of transaction records split into nine lists by kind: purchases, credits,
 * invoices and invoice payments, laybys and layby payments, Cso items, sales orders or quotes, and
 * sales-order payments. Each list is nullable, so a category missing from the JSON stays null
 * rather than becoming empty, and readers must check it before iterating. Members marked with
 * JsonPropertyName bind to fixed snake_case keys; the rest bind by property name under whatever
 * serializer options the caller applies.
 */
using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model {
    public class TransactionData {
        public List<PurchaseItem>? Purchases { get; set; }
        public List<CreditItem>? Credit { get; set; }
        public List<InvoiceItem>? Invoices { get; set; }
        public List<IvPayItem>? IvPay { get; set; }
        public List<LaybyItem>? Laybys { get; set; }
        public List<LbPayItem>? LbPay { get; set; }
        public List<CsoItem>? Cso { get; set; }
        public List<SoQuoteItem>? SoQuote { get; set; }
        public List<SoPayItem>? SoPay { get; set; }
    }

    /// <summary>
    /// Money fields in these rows are double, not decimal as in the request models, so arithmetic
    /// on them follows floating-point rounding.
    /// </summary>
    public class PurchaseItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("docket_id")]
        public int DocketId { get; set; }

        /// <summary>
        /// A missing date key leaves DateTime's default value rather than null; among the dates in
        /// these rows, only LaybyItem.LastPayment is nullable.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Product is a non-nullable string with no initializer, so it holds null after
        /// construction until the JSON supplies a value.
        /// </summary>
        public string Product { get; set; }

        public double Qty { get; set; }

        public double Price { get; set; }

        [JsonPropertyName("price_inc")]
        public double PriceInc { get; set; }

        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }

        [JsonPropertyName("goods_tax")]
        public string? GoodsTax { get; set; }
    }

    public class CreditItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        [JsonPropertyName("credit_id")]
        public int CreditId { get; set; }

        public int Source { get; set; }

        [JsonPropertyName("credit_type")]
        public string? CreditType { get; set; }

        public double Amount { get; set; }
    }

    public class InvoiceItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// The same invoice_no key appears on IvPayItem rows.
        /// </summary>
        [JsonPropertyName("invoice_no")]
        public int InvoiceNo { get; set; }

        [JsonPropertyName("inv_total")]
        public double InvTotal { get; set; }

        [JsonPropertyName("amount_owing")]
        public double AmountOwing { get; set; }
    }

    public class IvPayItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        [JsonPropertyName("invoice_no")]
        public int InvoiceNo { get; set; }

        [JsonPropertyName("payment_no")]
        public int PaymentNo { get; set; }

        public string? Trn { get; set; }

        public double Discount { get; set; }

        [JsonPropertyName("amount_paid")]
        public double AmountPaid { get; set; }
    }

    public class LaybyItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// The same layby_no key appears on LbPayItem rows.
        /// </summary>
        [JsonPropertyName("layby_no")]
        public int LaybyNo { get; set; }

        /// <summary>
        /// Null when the key is absent or its JSON value is null.
        /// </summary>
        [JsonPropertyName("last_payment")]
        public DateTime? LastPayment { get; set; }

        public double Total { get; set; }

        [JsonPropertyName("amount_owing")]
        public double AmountOwing { get; set; }
    }

    public class LbPayItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        [JsonPropertyName("layby_no")]
        public int LaybyNo { get; set; }

        [JsonPropertyName("payment_no")]
        public int PaymentNo { get; set; }

        [JsonPropertyName("amount_paid")]
        public double AmountPaid { get; set; }

        [JsonPropertyName("payment_type")]
        public string? PaymentType { get; set; }
    }

    public class CsoItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        public string Product { get; set; }

        public double Sell { get; set; }

        public double Qty { get; set; }

        /// <summary>
        /// Status is text here, unlike the integer Status on CreateSalesOrderRequest.
        /// </summary>
        public string Status { get; set; }

        [JsonPropertyName("stock_id")]
        public int StockId { get; set; }
    }

    public class SoQuoteItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        /// <summary>
        /// The same salesorder_no key appears on SoPayItem rows.
        /// </summary>
        [JsonPropertyName("salesorder_no")]
        public int SalesOrderNo { get; set; }

        public string? Type { get; set; }

        public string? Status { get; set; }

        public double Total { get; set; }

        public double Owing { get; set; }
    }

    public class SoPayItem {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        public DateTime Date { get; set; }

        [JsonPropertyName("salesorder_no")]
        public int SalesOrderNo { get; set; }

        [JsonPropertyName("payment_no")]
        public int PaymentNo { get; set; }

        [JsonPropertyName("amount_paid")]
        public double AmountPaid { get; set; }

        /// <summary>
        /// Uses the same payment_type key as LbPayItem, so both kinds of payment row carry their
        /// type under one name.
        /// </summary>
        [JsonPropertyName("payment_type")]
        public string? PaymentType { get; set; }
    }
}
