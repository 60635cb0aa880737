using System.Text.Json.Serialization;

namespace Brimevan.Rm.MobileHub.Service.Model
{
	/// <summary>
	/// Request for creating a new invoice (IV transaction).
	/// </summary>
	public class CreateInvoiceRequest
	{
		/// <summary>Customer ID. Must exist in Shopfront.</summary>
		public int CustomerId { get; set; }

		/// <summary>Staff ID who is creating the invoice.</summary>
		public int StaffId { get; set; }

		/// <summary>Invoice date. Defaults to today if not provided.</summary>
		public DateTime? TransactionDate { get; set; }

		/// <summary>Custom field for payment type (e.g., "Cash", "Card", "Transfer").</summary>
		public string? Custom { get; set; }

		/// <summary>Short notes attached to the invoice.</summary>
		public string? Comments { get; set; }

		/// <summary>Cash drawer name where payment is recorded.</summary>
		public string? Drawer { get; set; }

		/// <summary>Transaction origin (0=Retail, 1=Eftpos, 2=Masterpay).</summary>
		public int Origin { get; set; } = 0;

		/// <summary>Subtotal amount including tax.</summary>
		public decimal Subtotal { get; set; }

		/// <summary>Discount amount (converted to ExRFig in Shopfront).</summary>
		public decimal Discount { get; set; }

		/// <summary>Rounding adjustment.</summary>
		public decimal Rounding { get; set; }

		/// <summary>Total amount excluding tax.</summary>
		public decimal TotalEx { get; set; }

		/// <summary>Total amount including tax.</summary>
		public decimal TotalInc { get; set; }

		/// <summary>Gross profit.</summary>
		public decimal Gp { get; set; }

		/// <summary>Line items for the invoice.</summary>
		public List<InvoiceLineRequest> Lines { get; set; }

		/// <summary>Package definitions (used to build docket_pkg records).</summary>
		public List<InvoicePackageRequest>? Packages { get; set; }

		/// <summary>Optional delivery address to be associated with the invoice.</summary>
		public InvoiceAddressRequest? DeliveryAddress { get; set; }

		/// <summary>Optional email audit to be sent after the invoice is saved.</summary>
		public EmailAuditRequest? EmailAudit { get; set; }
	}

	/// <summary>
	/// Individual line item in an invoice.
	/// </summary>
	public class InvoiceLineRequest
	{
		/// <summary>Product ID from stock table.</summary>
		public int StockId { get; set; }

		/// <summary>Quantity to be sold.</summary>
		public double Quantity { get; set; }

		/// <summary>Cost price excluding tax.</summary>
		public decimal CostEx { get; set; }

		/// <summary>Cost price including tax.</summary>
		public decimal CostInc { get; set; }

		/// <summary>Sales tax code (G=10%, F=0%, L=CA 0.85%, M=Zero Rated).</summary>
		public string? SalesTax { get; set; }

		/// <summary>Selling price excluding tax.</summary>
		public decimal SellEx { get; set; }

		/// <summary>Selling price including tax.</summary>
		public decimal SellInc { get; set; }

		/// <summary>Recommended retail price.</summary>
		public decimal Rrp { get; set; }

		/// <summary>Gross profit for this line.</summary>
		public decimal Gp { get; set; }

		/// <summary>Unit of measure (0=Each, 1=Length, 2=Volume, 3=Area, 4=Mass, 5=Time).</summary>
		public byte UnitOfMeasure { get; set; } = 0;

		/// <summary>Line description (usually product description).</summary>
		public string? Description { get; set; }

		/// <summary>Is this line a freight charge?</summary>
		public bool IsFreight { get; set; } = false;

		/// <summary>Is this a static line (custom description)?</summary>
		public bool IsStatic { get; set; } = false;

		/// <summary>Is this line part of a promotion?</summary>
		public bool IsPromotion { get; set; } = false;

		/// <summary>
		/// Not serialized itself; the two aliases below both read and write this list, so callers
		/// sending either snake_case or camelCase keys land in the same place.
		/// </summary>
		[JsonIgnore]
		public List<CommitSerialNumberItem>? SerialNumbers { get; set; }

		/// <summary>
		/// Accepts and emits "serial_numbers"; shares storage with SerialNumbers, so setting it
		/// replaces whatever the camelCase alias set.
		/// </summary>
		[JsonPropertyName("serial_numbers")]
		public List<CommitSerialNumberItem>? SerialNumbersSnake { get => SerialNumbers; set => SerialNumbers = value; }

		/// <summary>
		/// Accepts and emits "serialNumbers". If a payload carries both keys, whichever the
		/// deserializer reads last wins, since both write the same list. On output both keys appear
		/// with the same value.
		/// </summary>
		[JsonPropertyName("serialNumbers")]
		public List<CommitSerialNumberItem>? SerialNumbersCamel { get => SerialNumbers; set => SerialNumbers = value; }
	}

	/// <summary>
	/// Response after successfully creating an invoice.
	/// </summary>
	public class CreateInvoiceResponse
	{
		/// <summary>Whether the creation was successful.</summary>
		public bool Success { get; set; }

		/// <summary>Status message or error description.</summary>
		public string? Message { get; set; }

		/// <summary>The DocketId assigned by Shopfront (invoice number).</summary>
		public int DocketId { get; set; }

		/// <summary>The generated ShopfrontId for tracking.</summary>
		public string? ShopfrontId { get; set; }

		/// <summary>Timestamp when the sync occurred.</summary>
		public DateTime SyncTimestamp { get; set; }
	}

	/// <summary>
	/// Request for creating a new sales order (SO transaction).
	/// </summary>
	public class CreateSalesOrderRequest
	{
		/// <summary>Customer ID. Must exist in Shopfront.</summary>
		public int CustomerId { get; set; }

		/// <summary>Staff ID who is creating the sales order.</summary>
		public int StaffId { get; set; }

		/// <summary>Transaction type ("QO" for Quote, "SO" for Sales Order).</summary>
		public string TransactionType { get; set; } = "SO";

		/// <summary>Sales order date. Defaults to today if not provided.</summary>
		public DateTime? TransactionDate { get; set; }

		/// <summary>Expiry date for quotes.</summary>
		public DateTime? ExpiryDate { get; set; }

		/// <summary>Custom field for payment type (e.g., "Cash", "Card", "Transfer").</summary>
		public string? Custom { get; set; }

		/// <summary>Short notes attached to the sales order.</summary>
		public string? Comments { get; set; }

		/// <summary>Cash drawer name where payment is recorded.</summary>
		public string? Drawer { get; set; }

		/// <summary>Subtotal amount including tax.</summary>
		public decimal Subtotal { get; set; }

		/// <summary>Discount amount (converted to ExRFig in Shopfront).</summary>
		public decimal Discount { get; set; }

		/// <summary>Rounding adjustment.</summary>
		public decimal Rounding { get; set; }

		/// <summary>Total amount excluding tax.</summary>
		public decimal TotalEx { get; set; }

		/// <summary>Total amount including tax.</summary>
		public decimal TotalInc { get; set; }

		/// <summary>Sales order status (0=New, 1=Invoiced, 2=Care, 3=PO, 4=Approved, 5=Quote, 6=Presented, 7=Accepted, 8=Lost, 9=Quote-New).</summary>
		public int Status { get; set; } = 0;

		/// <summary>Line items for the sales order.</summary>
		public List<SalesOrderLineRequest> Lines { get; set; }

		/// <summary>Optional delivery address to be associated with the sales order.</summary>
		public SalesOrderAddressRequest? DeliveryAddress { get; set; }

		/// <summary>Optional email audit to be sent after the sales order is saved.</summary>
		public EmailAuditRequest? EmailAudit { get; set; }
	}

	/// <summary>
	/// Individual line item in a sales order.
	/// </summary>
	public class SalesOrderLineRequest
	{
		/// <summary>Product ID from stock table.</summary>
		public int StockId { get; set; }

		/// <summary>Quantity to be sold.</summary>
		public double Quantity { get; set; }

		/// <summary>Cost price excluding tax.</summary>
		public decimal CostEx { get; set; }

		/// <summary>Cost price including tax.</summary>
		public decimal CostInc { get; set; }

		/// <summary>Sales tax code (G=10%, F=0%, L=CA 0.85%, M=Zero Rated).</summary>
		public string? SalesTax { get; set; }

		/// <summary>Selling price excluding tax.</summary>
		public decimal SellEx { get; set; }

		/// <summary>Selling price including tax.</summary>
		public decimal SellInc { get; set; }

		/// <summary>Recommended retail price.</summary>
		public decimal Rrp { get; set; }

		/// <summary>Gross profit for this line.</summary>
		public decimal Gp { get; set; }

		/// <summary>Unit of measure (0=Each, 1=Length, 2=Volume, 3=Area, 4=Mass, 5=Time).</summary>
		public byte UnitOfMeasure { get; set; } = 0;

		/// <summary>Line description (usually product description).</summary>
		public string? Description { get; set; }

		/// <summary>Is this line a freight charge?</summary>
		public bool IsFreight { get; set; } = false;

		/// <summary>Is this a static line (custom description)?</summary>
		public bool IsStatic { get; set; } = false;

		/// <summary>Is this line part of a promotion?</summary>
		public bool IsPromotion { get; set; } = false;

		/// <summary>Is this line a package type?</summary>
		public bool IsPackage { get; set; } = false;

		/// <summary>Component lines inside a package.</summary>
		public List<SalesOrderLineRequest>? Components { get; set; }

		/// <summary>
		/// Not serialized itself; the snake_case and camelCase aliases below share this one list,
		/// so either key spelling fills it.
		/// </summary>
		[JsonIgnore]
		public List<CommitSerialNumberItem>? SerialNumbers { get; set; }

		/// <summary>
		/// Snake_case alias for SerialNumbers; setting it overwrites the list set through the
		/// camelCase alias.
		/// </summary>
		[JsonPropertyName("serial_numbers")]
		public List<CommitSerialNumberItem>? SerialNumbersSnake { get => SerialNumbers; set => SerialNumbers = value; }

		/// <summary>
		/// CamelCase alias for SerialNumbers. With both keys present the later one read wins; on
		/// output the list is written under both names.
		/// </summary>
		[JsonPropertyName("serialNumbers")]
		public List<CommitSerialNumberItem>? SerialNumbersCamel { get => SerialNumbers; set => SerialNumbers = value; }
	}

	/// <summary>
	/// Response after successfully creating a sales order.
	/// </summary>
	public class CreateSalesOrderResponse
	{
		/// <summary>Whether the creation was successful.</summary>
		public bool Success { get; set; }

		/// <summary>Status message or error description.</summary>
		public string? Message { get; set; }

		/// <summary>The DocketId assigned by Shopfront (sales order number).</summary>
		public int SalesOrderId { get; set; }

		/// <summary>The transaction type created.</summary>
		public string? TransactionType { get; set; }

		/// <summary>The generated ShopfrontId for tracking.</summary>
		public string? ShopfrontId { get; set; }

		/// <summary>Timestamp when the sync occurred.</summary>
		public DateTime SyncTimestamp { get; set; }
	}

	/// <summary>
	/// Request for creating a new layby transaction.
	/// </summary>
	public class CreateLaybyRequest
	{
		/// <summary>Customer ID. Must exist in Shopfront.</summary>
		public int CustomerId { get; set; }

		/// <summary>Staff ID who is creating the layby.</summary>
		public int StaffId { get; set; }

		/// <summary>Invoice/layby date. Defaults to today if not provided.</summary>
		public DateTime? TransactionDate { get; set; }

		/// <summary>Custom field for payment type.</summary>
		public string? Custom { get; set; }

		/// <summary>Short comments attached to the layby.</summary>
		public string? Comments { get; set; }

		/// <summary>Cash drawer name where payment is recorded.</summary>
		public string? Drawer { get; set; }

		/// <summary>Subtotal amount including tax.</summary>
		public decimal Subtotal { get; set; }

		/// <summary>Discount amount.</summary>
		public decimal Discount { get; set; }

		/// <summary>Rounding adjustment.</summary>
		public decimal Rounding { get; set; }

		/// <summary>Total excluding tax.</summary>
		public decimal TotalEx { get; set; }

		/// <summary>Total including tax.</summary>
		public decimal TotalInc { get; set; }

		/// <summary>Gross profit.</summary>
		public decimal Gp { get; set; }

		/// <summary>Line items for the layby.</summary>
		public List<LaybyLineRequest> Lines { get; set; }
		/// <summary>
		/// Optional package definitions for the layby; null when none are sent.
		/// </summary>
		public List<LaybyPackageRequest>? Packages { get; set; }
		/// <summary>
		/// Optional delivery address for the layby; null means none is linked.
		/// </summary>
		public LaybyAddressRequest? DeliveryAddress { get; set; }
		/// <summary>
		/// Optional email audit sent after the layby is saved; null skips it.
		/// </summary>
		public EmailAuditRequest? EmailAudit { get; set; }
	}

	/// <summary>
	/// Individual line item in a layby.
	/// </summary>
	public class LaybyLineRequest
	{
		/// <summary>Product ID from stock table.</summary>
		public int StockId { get; set; }

		/// <summary>Quantity to be sold.</summary>
		public double Quantity { get; set; }

		/// <summary>Cost price excluding tax.</summary>
		public decimal CostEx { get; set; }

		/// <summary>Cost price including tax.</summary>
		public decimal CostInc { get; set; }

		/// <summary>Sales tax code.</summary>
		public string? SalesTax { get; set; }

		/// <summary>Selling price excluding tax.</summary>
		public decimal SellEx { get; set; }

		/// <summary>Selling price including tax.</summary>
		public decimal SellInc { get; set; }

		/// <summary>Recommended retail price.</summary>
		public decimal Rrp { get; set; }

		/// <summary>Gross profit for this line.</summary>
		public decimal Gp { get; set; }

		/// <summary>Unit of measure.</summary>
		public byte UnitOfMeasure { get; set; } = 0;

		/// <summary>Line description.</summary>
		public string? Description { get; set; }

		/// <summary>Is this line a freight charge?</summary>
		public bool IsFreight { get; set; } = false;

		/// <summary>Is this a static line?</summary>
		public bool IsStatic { get; set; } = false;

		/// <summary>Is this line part of a promotion?</summary>
		public bool IsPromotion { get; set; } = false;

		/// <summary>
		/// Not serialized itself; both aliases below read and write this same list, so either key
		/// spelling from the client is accepted.
		/// </summary>
		[JsonIgnore]
		public List<CommitSerialNumberItem>? SerialNumbers { get; set; }

		/// <summary>
		/// Snake_case alias for SerialNumbers; setting it replaces the list set through the
		/// camelCase alias.
		/// </summary>
		[JsonPropertyName("serial_numbers")]
		public List<CommitSerialNumberItem>? SerialNumbersSnake { get => SerialNumbers; set => SerialNumbers = value; }

		/// <summary>
		/// CamelCase alias for SerialNumbers. If both keys arrive, the one read last wins; output
		/// repeats the list under both names.
		/// </summary>
		[JsonPropertyName("serialNumbers")]
		public List<CommitSerialNumberItem>? SerialNumbersCamel { get => SerialNumbers; set => SerialNumbers = value; }
	}

	/// <summary>
	/// Response after successfully creating a layby.
	/// </summary>
	public class CreateLaybyResponse
	{
		/// <summary>Whether the creation was successful.</summary>
		public bool Success { get; set; }

		/// <summary>Status message or error description.</summary>
		public string? Message { get; set; }

		/// <summary>The DocketId assigned by Shopfront (layby number).</summary>
		public int LaybyId { get; set; }

		/// <summary>The generated ShopfrontId for tracking.</summary>
		public string? ShopfrontId { get; set; }

		/// <summary>Timestamp when the sync occurred.</summary>
		public DateTime SyncTimestamp { get; set; }
	}

	/// <summary>
	/// Represents the result of saving an invoice.
	/// </summary>
	public class SaveInvoiceResult
	{
		/// <summary>Whether the save operation succeeded.</summary>
		public bool Success { get; set; }

		/// <summary>Result message.</summary>
		public string? Message { get; set; }

		/// <summary>The assigned DocketId (invoice number).</summary>
		public int DocketId { get; set; }
	}

	/// <summary>
	/// Represents the result of saving a sales order.
	/// </summary>
	public class SaveSalesOrderResult
	{
		/// <summary>Whether the save operation succeeded.</summary>
		public bool Success { get; set; }

		/// <summary>Result message.</summary>
		public string? Message { get; set; }

		/// <summary>The assigned DocketId (sales order number).</summary>
		public int SalesOrderId { get; set; }
	}

	/// <summary>
	/// Represents the result of saving a layby.
	/// </summary>
	public class SaveLaybyResult
	{
		/// <summary>Whether the save operation succeeded.</summary>
		public bool Success { get; set; }

		/// <summary>Result message.</summary>
		public string? Message { get; set; }

		/// <summary>The assigned DocketId (layby number).</summary>
		public int LaybyId { get; set; }
	}

	/// <summary>
	/// Package in an invoice: the package's own totals plus its component lines.
	/// </summary>
	public class InvoicePackageRequest
	{
		/// <summary>Stock ID of the package item.</summary>
		public int PackageId { get; set; }

		public double Quantity { get; set; }
		public string? SalesTax { get; set; }
		public decimal CostEx { get; set; }
		public decimal CostInc { get; set; }
		public decimal SellEx { get; set; }
		public decimal SellInc { get; set; }
		public decimal Rrp { get; set; }
		public decimal Gp { get; set; }
		public string? Description { get; set; }

		/// <summary>Component lines; at least one is required.</summary>
		public List<InvoiceLineRequest>? ComponentLines { get; set; }
	}

	/// <summary>
	/// Delivery address for an invoice.
	/// </summary>
	public class InvoiceAddressRequest
	{
		public string? Addr1 { get; set; }
		public string? Addr2 { get; set; }
		public string? Addr3 { get; set; }
		public string? Suburb { get; set; }
		public string? State { get; set; }
		public string? Postcode { get; set; }
		public string? Country { get; set; }
		public string? Phone { get; set; }

		/// <summary>Delivery date as text; stored as sent.</summary>
		public string? DeliveryDate { get; set; }

		public string? Attention { get; set; }
		public string? CompanyName { get; set; }
		public string? Comment { get; set; }
	}

	/// <summary>
	/// Delivery address for a sales order.
	/// </summary>
	public class SalesOrderAddressRequest
	{
		public string? Addr1 { get; set; }
		public string? Addr2 { get; set; }
		public string? Addr3 { get; set; }
		public string? Suburb { get; set; }
		public string? State { get; set; }
		public string? Postcode { get; set; }
		public string? Country { get; set; }
		public string? Phone { get; set; }

		/// <summary>Delivery date as text; stored as sent.</summary>
		public string? DeliveryDate { get; set; }

		public string? Attention { get; set; }
		public string? CompanyName { get; set; }
		public string? Comment { get; set; }
	}

	/// <summary>
	/// Package in a layby: the package's own totals plus its component lines.
	/// </summary>
	public class LaybyPackageRequest
	{
		/// <summary>Stock ID of the package item.</summary>
		public int PackageId { get; set; }

		public double Quantity { get; set; }
		public string? SalesTax { get; set; }
		public decimal CostEx { get; set; }
		public decimal CostInc { get; set; }
		public decimal SellEx { get; set; }
		public decimal SellInc { get; set; }
		public decimal Rrp { get; set; }
		public decimal Gp { get; set; }
		public string? Description { get; set; }

		/// <summary>Component lines; at least one is required.</summary>
		public List<LaybyLineRequest>? ComponentLines { get; set; }
	}

	/// <summary>
	/// Delivery address for a layby.
	/// </summary>
	public class LaybyAddressRequest
	{
		public string? Addr1 { get; set; }
		public string? Addr2 { get; set; }
		public string? Addr3 { get; set; }
		public string? Suburb { get; set; }
		public string? State { get; set; }
		public string? Postcode { get; set; }
		public string? Country { get; set; }
		public string? Phone { get; set; }

		/// <summary>Delivery date as text; stored as sent.</summary>
		public string? DeliveryDate { get; set; }

		public string? Attention { get; set; }
		public string? CompanyName { get; set; }
		public string? Comment { get; set; }
	}

	/// <summary>
	/// Email audit recorded with a transaction.
	/// </summary>
	public class EmailAuditRequest
	{
		/// <summary>Defaults to now when not provided.</summary>
		public DateTime? AuditDate { get; set; }

		public int Status { get; set; }
		public string? Subject { get; set; }
		public string? Message { get; set; }
	}
}
