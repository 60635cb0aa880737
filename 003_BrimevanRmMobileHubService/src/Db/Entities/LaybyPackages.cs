/*
 * Holds one layby package row, its money totals and attached lines, and loads its column values
 * into an OLE DB insert command. RecalculateCostGpTotals rolls the per-unit prices of LaybyLines,
 * weighted by quantity, up into the package totals. It therefore has to run before
 * AddSqlInsertParameters whenever the lines have changed, or the stored totals stay as they were
 * last set. Properties marked NonDatabaseInsertableField, such as the lines, Gp and the audit and
 * description objects, get no insert parameter.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class LaybyPackages
    {
        private const string PriceFormat = "0.0000";

        [NonDatabaseInsertableField]
        public bool IsDirty { get; set; }
        public int Line_Id { get; set; }
        public int Min_Line { get; set; }
        public int Max_Line { get; set; }
        public int Layby_Id { get; set; }
        public int Customer_Id { get; set; }
        public double Package_Id { get; set; }
        public string Sales_Tax { get; set; }
        [NonDatabaseInsertableField]
        public List<LaybyLine> LaybyLines { get; set; } = new List<LaybyLine>();
        public decimal Cost_Ex { get; set; }
        public decimal Cost_Inc { get; set; }
        public decimal Sell_Ex { get; set; }
        public decimal Sell_Inc { get; set; }
        public decimal Rrp { get; set; }
        public decimal Print_Ex { get; set; }
        public decimal Print_Inc { get; set; }
        public double Quantity { get; set; }
        [NonDatabaseInsertableField]
        public decimal Gp { get; set; }
        [NonDatabaseInsertableField]
        public Audit AuditItem { get; set; }
        [NonDatabaseInsertableField]
        public LaybyDesc LaybyDesc { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            // Clearing first lets one command object be reused for many rows without earlier
            // parameters piling up.
            command.Parameters.Clear();

            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(LaybyPackages), "");

            // OLE DB binds parameters by position, not by name, so this order has to match the
            // column order of the generated statement; adding, removing or reordering a line here
            // shifts every later value into the wrong column.
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Min_Line", OleDbType.Integer).Value = Min_Line;
            command.Parameters.Add("@Max_Line", OleDbType.Integer).Value = Max_Line;
            command.Parameters.Add("@Layby_Id", OleDbType.Integer).Value = Layby_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Package_Id", OleDbType.Double).Value = Package_Id;
            command.Parameters.Add("@Sales_Tax", OleDbType.VarWChar, 3).Value = Sales_Tax ?? "";
            // Money goes in as a current-culture string with four decimals, the culture the
            // provider reads Currency text in, so a comma decimal separator is read as one.
            command.Parameters.Add("@Cost_Ex", OleDbType.Currency).Value = Cost_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Cost_Inc", OleDbType.Currency).Value = Cost_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Ex", OleDbType.Currency).Value = Sell_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Ex", OleDbType.Currency).Value = Print_Ex.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Inc", OleDbType.Currency).Value = Print_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Quantity", OleDbType.Double).Value = Quantity;

            command.Prepare();
        }

        public void RecalculateCostGpTotals()
        {
            // A null or empty line list leaves every total as it was instead of zeroing it.
            if (LaybyLines == null || !LaybyLines.Any())
            {
                return;
            }

            // Each total is the sum of unit value times quantity, e.g. lines with Cost_Ex 2.50 x 2
            // and 1.00 x 3 give 8.00; the double quantity is cast to decimal, which throws for
            // NaN, infinity or values outside decimal's range.
            Cost_Ex = LaybyLines.Sum(x => x.Cost_Ex * (decimal)x.Quantity);
            Cost_Inc = LaybyLines.Sum(x => x.Cost_Inc * (decimal)x.Quantity);
            Sell_Ex = LaybyLines.Sum(x => x.Sell_Ex * (decimal)x.Quantity);
            Sell_Inc = LaybyLines.Sum(x => x.Sell_Inc * (decimal)x.Quantity);
            Rrp = LaybyLines.Sum(x => x.Rrp * (decimal)x.Quantity);
            Print_Ex = LaybyLines.Sum(x => x.Print_Ex * (decimal)x.Quantity);
            Print_Inc = LaybyLines.Sum(x => x.Print_Inc * (decimal)x.Quantity);
            Gp = LaybyLines.Sum(x => x.Gp * (decimal)x.Quantity);
        }
    }
}
