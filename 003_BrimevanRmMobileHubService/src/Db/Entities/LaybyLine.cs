/*
 * Holds one layby line item and writes its 15 insertable columns through a positional OleDb insert
 * built by EntityHelper. Flags, serial numbers, Gp, the description and the audit item are marked
 * non-insertable, so they stay on the object for the caller and get no column. The order of the
 * Add calls follows the property declarations because the "?" placeholders are filled by position.
 */
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class LaybyLine
    {
        private const string PriceFormat = "0.0000";
        
        [NonDatabaseInsertableField] public bool IsDirty { get; set; }
        [NonDatabaseInsertableField] public bool IsFreight { get; set; }
        [NonDatabaseInsertableField] public bool IsStatic { get; set; }
        [NonDatabaseInsertableField] public bool IsPromotion { get; set; }
        [NonDatabaseInsertableField] public List<CommitSerialNumberItem> SerialNumbers { get; set; }
        
        public int Line_Id { get; set; }
        public int Layby_Id { get; set; }
        /// <summary>
        /// Stock_Id, Quantity and Package_Id are doubles and are bound as OleDbType.Double.
        /// </summary>
        public double Stock_Id { get; set; }
        public decimal Cost_Ex { get; set; }
        public decimal Cost_Inc { get; set; }
        /// <summary>
        /// Sales_Tax is declared between Cost_Inc and Sell_Ex, so its parameter is added there too,
        /// unlike in DocketPackages.
        /// </summary>
        public string Sales_Tax { get; set; }
        public decimal Sell_Ex { get; set; }
        public decimal Sell_Inc { get; set; }
        public decimal Rrp { get; set; }
        public decimal Print_Ex { get; set; }
        public decimal Print_Inc { get; set; }
        public double Quantity { get; set; }
        public int Customer_Id { get; set; }
        public double Package_Id { get; set; }
        /// <summary>
        /// A byte, bound as UnsignedTinyInt, so only 0 to 255 fit.
        /// </summary>
        public byte UnitOf_Measure { get; set; }
        /// <summary>
        /// Gp is excluded from this insert, as on Layby.
        /// </summary>
        [NonDatabaseInsertableField] public decimal Gp { get; set; }
        
        [NonDatabaseInsertableField] public LaybyDesc LaybyDesc { get; set; }
        [NonDatabaseInsertableField] public Audit AuditItem { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(LaybyLine));
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Layby_Id", OleDbType.Integer).Value = Layby_Id;
            command.Parameters.Add("@Stock_Id", OleDbType.Double).Value = Stock_Id;
            // Prices are sent as four-decimal current-culture strings with no rounding to cents, unlike
            // the totals in Layby.
            command.Parameters.Add("@Cost_Ex", OleDbType.Currency).Value = Cost_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Cost_Inc", OleDbType.Currency).Value = Cost_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // A null tax code becomes an empty string, sized to three characters.
            command.Parameters.Add("@Sales_Tax", OleDbType.VarWChar, 3).Value = Sales_Tax ?? "";
            command.Parameters.Add("@Sell_Ex", OleDbType.Currency).Value = Sell_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Ex", OleDbType.Currency).Value = Print_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Inc", OleDbType.Currency).Value = Print_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Quantity", OleDbType.Double).Value = Quantity;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Package_Id", OleDbType.Double).Value = Package_Id;
            command.Parameters.Add("@UnitOf_Measure", OleDbType.UnsignedTinyInt).Value = UnitOf_Measure;
            
            command.Prepare();
        }
    }
}
