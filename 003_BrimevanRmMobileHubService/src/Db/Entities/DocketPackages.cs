/*
 * Holds one docket package row and writes it to the database through an OleDb command that uses
 * positional parameters. AddSqlInsertParameters takes its SQL from EntityHelper, which lists every
 * property not marked NonDatabaseInsertableField, and binds one value per listed column.
 * RecalculateCostGpTotals overwrites the money totals with quantity-weighted sums of the attached
 * DocketLines, and those totals are the values that AddSqlInsertParameters then writes.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.Linq;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class DocketPackages
    {
        /// <summary>
        /// Always four decimals with no grouping, so 3m formats as "3.0000" and 0.12345m as
        /// "0.1235".
        /// </summary>
        private const string PriceFormat = "0.0000";
        /// <summary>
        /// Excluded from the generated insert, so no parameter is bound for it; the same holds for
        /// the other attributed properties below.
        /// </summary>
        [NonDatabaseInsertableField] public bool IsDirty { get; set; }
        public int Line_Id { get; set; }
        public int Min_Line { get; set; }
        public int Max_Line { get; set; }
        public int Docket_Id { get; set; }
        public int Customer_Id { get; set; }
        public double Package_Id { get; set; }
        public string Sales_Tax { get; set; }
        public decimal Cost_Ex { get; set; } 
        public decimal Cost_Inc { get; set; } 
        public decimal Sell_Ex { get; set; } 
        public decimal Sell_Inc { get; set; }
        public decimal Rrp { get; set; } 
        public decimal Print_Ex { get; set; } 
        public decimal Print_Inc { get; set; } 
        public double Quantity { get; set; } 
        public decimal Gp { get; set; } 
        
        [NonDatabaseInsertableField] public Audit AuditItem { get; set; }
        /// <summary>
        /// Starts as an empty list. It is the only input to RecalculateCostGpTotals and is never
        /// written as a column.
        /// </summary>
        [NonDatabaseInsertableField] public List<DocketLine> DocketLines { get; set; } = new List<DocketLine>();
        [NonDatabaseInsertableField] public DocketDesc DocketDesc { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            // A reused command would otherwise keep the previous entity's parameters and misalign
            // every positional placeholder.
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(DocketPackages));
            // The generated statement uses "?" placeholders that OleDb fills by position, not by
            // name. Each Add must therefore follow the declaration order of the insertable
            // properties, and a new column needs both a property and an Add in the same place.
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Min_Line", OleDbType.Integer).Value = Min_Line; 
            command.Parameters.Add("@Max_Line", OleDbType.Integer).Value = Max_Line;
            command.Parameters.Add("@Docket_Id", OleDbType.Integer).Value = Docket_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Package_Id", OleDbType.Double).Value = Package_Id;
            // A null tax code is written as an empty string, and the parameter is sized to three
            // characters.
            command.Parameters.Add("@Sales_Tax", OleDbType.VarWChar, 3).Value = Sales_Tax ?? "";
            // Money goes in as a current-culture string with four decimals, e.g. 12.5m becomes
            // "12.5000" (or "12,5000"), the separator the provider reads Currency text with.
            command.Parameters.Add("@Cost_Ex", OleDbType.Currency).Value = Cost_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Cost_Inc", OleDbType.Currency).Value = Cost_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Ex", OleDbType.Currency).Value = Sell_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Ex", OleDbType.Currency).Value = Print_Ex.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Print_Inc", OleDbType.Currency).Value = Print_Inc.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Quantity", OleDbType.Double).Value = Quantity;
            command.Parameters.Add("@Gp", OleDbType.Currency).Value = Gp.ToString(PriceFormat, CultureInfo.CurrentCulture);

            // Prepare runs only after every parameter has been added with its type and size.
            command.Prepare();
        }

        /// <summary>
        /// Each total becomes the sum over lines of the per-unit value times the line quantity. The
        /// double quantity is cast to decimal, so a NaN, infinite or out-of-range quantity throws
        /// OverflowException.
        /// </summary>
        public void RecalculateCostGpTotals()
        {
            // With no lines the method returns early, so the package keeps whatever totals it
            // already holds instead of being zeroed.
            if (DocketLines == null || !DocketLines.Any())
            {
                return;
            }

            // Example: lines costing 2.50 x 3 and 1.00 x 2 give Cost_Ex 9.50.
            Cost_Ex = DocketLines.Sum(x => x.Cost_Ex * (decimal)x.Quantity);
            Cost_Inc = DocketLines.Sum(x => x.Cost_Inc * (decimal)x.Quantity);
            Sell_Ex = DocketLines.Sum(x => x.Sell_Ex * (decimal)x.Quantity);
            Sell_Inc = DocketLines.Sum(x => x.Sell_Inc * (decimal)x.Quantity);
            Rrp = DocketLines.Sum(x => x.Rrp * (decimal)x.Quantity);
            Print_Ex = DocketLines.Sum(x => x.Print_Ex * (decimal)x.Quantity);
            Print_Inc = DocketLines.Sum(x => x.Print_Inc * (decimal)x.Quantity);
            // Gp is weighted by quantity like the price fields; for example, 1.20 x 5 plus 0.80 x
            // 2 gives 7.60.
            Gp = DocketLines.Sum(x => x.Gp * (decimal)x.Quantity);
        }
    }
}
