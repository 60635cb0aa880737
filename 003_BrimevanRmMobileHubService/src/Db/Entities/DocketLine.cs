/*
 * Represents one docket line with its pricing, quantity and package link. It also holds in-memory
 * extras such as serial numbers, description and a stock audit that are not part of the line row.
 * AddSqlInsertParameters binds only the row columns to a prepared OleDb insert, sending money
 * values as four-decimal current-culture text.
 */
using System.Data.OleDb;
using System.Globalization;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class DocketLine
    {
        /// <summary>
        /// IsDirty, IsFreight, IsStatic and IsPromotion carry the non-insertable attribute and have
        /// no parameter in the insert below.
        /// </summary>
        [NonDatabaseInsertableField]
        public bool IsDirty { get; set; }
        
        [NonDatabaseInsertableField]
        public bool IsFreight { get; set; }

        [NonDatabaseInsertableField]
        public bool IsStatic { get; set; }
        
        [NonDatabaseInsertableField]
        public bool IsPromotion { get; set; }

        /// <summary>
        /// SerialNumbers has no initializer, unlike the Docket lists, so it is null until assigned.
        /// </summary>
        [NonDatabaseInsertableField]
        public System.Collections.Generic.List<CommitSerialNumberItem> SerialNumbers { get; set; }

        public int Line_Id { get; set; }
        public int Docket_Id { get; set; }
        /// <summary>
        /// Stock_Id and Package_Id are doubles and are bound as OleDbType.Double, the same typing
        /// Audit uses for Stock_Id.
        /// </summary>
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
        public int Customer_Id { get; set; }
        public double Package_Id { get; set; }
        public decimal Gp { get; set; }
        public byte UnitOf_Measure { get; set; }
        
        /// <summary>
        /// Cost_Tax is held in memory only; the insert binds Sales_Tax but not this field.
        /// </summary>
        [NonDatabaseInsertableField]
        public string Cost_Tax { get; set; }

        /// <summary>
        /// DocketDesc and AuditItem are separate rows with their own insert methods and are not
        /// written by this line's insert.
        /// </summary>
        [NonDatabaseInsertableField]
        public DocketDesc DocketDesc { get; set; }

        [NonDatabaseInsertableField]
        public Audit AuditItem { get; set; }

        private const string PriceFormat = "0.0000";

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            // Parameters are cleared so the command can be reused, and the Adds must follow the
            // built statement's column order because OLE DB binds by position.
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(DocketLine), "");

            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Docket_Id", OleDbType.Integer).Value = Docket_Id;
            command.Parameters.Add("@Stock_Id", OleDbType.Double).Value = Stock_Id;
            // Costs and prices are sent as four-decimal current-culture text and are not rounded, unlike
            // the docket totals.
            command.Parameters.Add("@Cost_Ex", OleDbType.Currency).Value = Cost_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Cost_Inc", OleDbType.Currency).Value = Cost_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sales_Tax", OleDbType.VarWChar, 3).Value = Sales_Tax ?? "";
            command.Parameters.Add("@Sell_Ex", OleDbType.Currency).Value = Sell_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Ex", OleDbType.Currency).Value = Print_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Inc", OleDbType.Currency).Value = Print_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // Quantity is a double, so fractional quantities such as 0.5 are passed through
            // unchanged.
            command.Parameters.Add("@Quantity", OleDbType.Double).Value = Quantity;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Package_Id", OleDbType.Double).Value = Package_Id;
            // Gp is formatted like the prices, as unrounded four-decimal text.
            command.Parameters.Add("@Gp", OleDbType.Currency).Value = Gp.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // UnitOf_Measure is a byte bound as an unsigned tiny integer, so only values 0 to 255
            // can be stored.
            command.Parameters.Add("@UnitOf_Measure", OleDbType.UnsignedTinyInt).Value = UnitOf_Measure;

            command.Prepare();
        }
    }
}
