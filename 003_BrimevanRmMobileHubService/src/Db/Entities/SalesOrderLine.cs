/*
 * Holds one sales order line, with prices, quantity, package linkage and working flags, and copies
 * its stored columns into a prepared OLE DB insert command. Component lines, a new description, an
 * audit item and serial numbers travel with the line in memory. They are marked
 * NonDatabaseInsertableField, so they get no parameter here and must be saved through their own
 * entities. Prices are sent as four-decimal current-culture strings, as in the other entities.
 */
using System.Data.OleDb;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class SalesOrderLine
    {
        private const string PriceFormat = "0.0000";

        public int Line_Id { get; set; }
        public int SalesOrder_Id { get; set; }
        public double Stock_Id { get; set; }
        public decimal Cost_Ex { get; set; }
        public decimal Cost_Inc { get; set; }
        public string Sales_Tax { get; set; }
        public decimal Sell_Ex { get; set; }
        public decimal Sell_Inc { get; set; }
        public decimal Rrp { get; set; }
        public decimal Print_Ex { get; set; }
        public decimal Print_Inc { get; set; }
        public double Quantity { get; set; }
        public int ParentLine_Id { get; set; }
        public bool Package { get; set; }
        public int Status { get; set; }
        public int OrderLine_Id { get; set; }
        public byte UnitOf_Measure { get; set; }
        [NonDatabaseInsertableField]
        public decimal Gp { get; set; }
        /// <summary>
        /// Starts as an empty list, so it can be enumerated without a null check; SerialNumbers
        /// below has no initializer and stays null until it is set.
        /// </summary>
        [NonDatabaseInsertableField]
        public List<SalesOrderLine> ComponentLines { get; set; } = new List<SalesOrderLine>();
        [NonDatabaseInsertableField]
        public SalesOrderDesc NewDescription { get; set; }
        [NonDatabaseInsertableField]
        public Audit AuditItem { get; set; }
        [NonDatabaseInsertableField]
        public bool IsDirty { get; set; }
        [NonDatabaseInsertableField]
        public bool IsFreight { get; set; }
        [NonDatabaseInsertableField]
        public bool IsStatic { get; set; }
        [NonDatabaseInsertableField]
        public bool IsPromotion { get; set; }
        [NonDatabaseInsertableField]
        public List<CommitSerialNumberItem> SerialNumbers { get; set; }
        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            // The parameter order below must follow the generated statement's column order, since
            // OLE DB fills placeholders by position.
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(SalesOrderLine), "");

            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@SalesOrder_Id", OleDbType.Integer).Value = SalesOrder_Id;
            command.Parameters.Add("@Stock_Id", OleDbType.Double).Value = Stock_Id;
            command.Parameters.Add("@Cost_Ex", OleDbType.Currency).Value = Cost_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Cost_Inc", OleDbType.Currency).Value = Cost_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sales_Tax", OleDbType.VarWChar, 3).Value = Sales_Tax ?? "";
            command.Parameters.Add("@Sell_Ex", OleDbType.Currency).Value = Sell_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Ex", OleDbType.Currency).Value = Print_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Inc", OleDbType.Currency).Value = Print_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            // Quantity stays a double rather than a formatted currency string, so fractional
            // quantities go in unformatted.
            command.Parameters.Add("@Quantity", OleDbType.Double).Value = Quantity;
            command.Parameters.Add("@ParentLine_Id", OleDbType.Integer).Value = ParentLine_Id;
            // Package goes in as -1 for true and 0 for false.
            command.Parameters.Add("@Package", OleDbType.Boolean).Value = Package ? -1 : 0;
            // The column is typed SmallInt while Status is an int, so values are expected to stay
            // within -32768 to 32767.
            command.Parameters.Add("@Status", OleDbType.SmallInt).Value = Status;
            command.Parameters.Add("@OrderLine_Id", OleDbType.Integer).Value = OrderLine_Id;
            // UnitOf_Measure is a byte, so it always falls within the unsigned tiny integer range
            // of 0 to 255.
            command.Parameters.Add("@UnitOf_Measure", OleDbType.UnsignedTinyInt).Value = UnitOf_Measure;

            command.Prepare();
        }
    }
}
