/*
 * Holds a sales order header with its totals, delivery address and line items, and copies the
 * header columns into a prepared OLE DB insert command. Only the header is written here. The
 * address, lines, Gp and email audit are marked NonDatabaseInsertableField and get no parameter,
 * so they are saved through their own entities.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class SalesOrder
    {
        private const string PriceFormat = "0.0000";

        public int SalesOrder_Id { get; set; }
        public DateTime SalesOrder_Date { get; set; }
        public DateTime Expiry_Date { get; set; }
        public int Staff_Id { get; set; }
        public int Customer_Id { get; set; }
        public string Transaction { get; set; }
        public int Original_Id { get; set; }
        public string Custom { get; set; }
        public string Comments { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Rounding { get; set; }
        public decimal Total_Ex { get; set; }
        public decimal Total_Inc { get; set; }
        public int Status { get; set; }
        public bool Exported { get; set; }
        [NonDatabaseInsertableField]
        public decimal Gp { get; set; }
        [NonDatabaseInsertableField]
        public SalesOrderAddress DeliveryAddress { get; set; }
        [NonDatabaseInsertableField]
        public List<SalesOrderLine> LineItems { get; set; } = new List<SalesOrderLine>();
        [NonDatabaseInsertableField]
        public AuditEmailTransactions AuditEmailTransaction { get; set; }
        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();

            // Parameters are bound by position, so the order below must match the column order the
            // generated statement uses.
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(SalesOrder), "");

            command.Parameters.Add("@SalesOrder_Id", OleDbType.Integer).Value = SalesOrder_Id;
            command.Parameters.Add("@SalesOrder_Date", OleDbType.Date).Value = SalesOrder_Date;
            command.Parameters.Add("@Expiry_Date", OleDbType.Date).Value = Expiry_Date;
            command.Parameters.Add("@Staff_Id", OleDbType.Integer).Value = Staff_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Transaction", OleDbType.VarWChar, 2).Value = Transaction ?? "";
            command.Parameters.Add("@Original_Id", OleDbType.Integer).Value = Original_Id;
            command.Parameters.Add("@Custom", OleDbType.VarWChar, 20).Value = Custom ?? "";
            command.Parameters.Add("@Comments", OleDbType.VarWChar, 255).Value = Comments ?? "";
            // Subtotal, Discount and Rounding keep all four decimals, while the two totals below
            // are first cut to cents.
            command.Parameters.Add("@Subtotal", OleDbType.Currency).Value = Subtotal.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Discount", OleDbType.Currency).Value = Discount.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rounding", OleDbType.Currency).Value = Rounding.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            // E.g. a Total_Ex of 12.345 is rounded to 12.35 and sent as 12.3500, and -12.345
            // becomes -12.35.
            command.Parameters.Add("@Total_Ex", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Ex).ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Total_Inc", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Inc).ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Status", OleDbType.Integer).Value = Status;
            // True is sent as -1 and false as 0, the integer form of a boolean in which true has
            // every bit set.
            command.Parameters.Add("@Exported", OleDbType.Boolean).Value = Exported ? -1 : 0;

            command.Prepare();
        }

        /// <summary>
        /// Rounds to two places with halves moving away from zero, so 0.005 gives 0.01 and -0.005
        /// gives -0.01, rather than the round-half-to-even that Math.Round uses by default.
        /// </summary>
        private static decimal CleanCurrencyPrecision(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
