/*
 * Holds a layby header row and writes it through a positional OleDb insert built by EntityHelper.
 * Gp, the delivery address, the line and package lists and the audit email record are marked
 * non-insertable, so they travel with the object but get no column. Total_Ex and Total_Inc are
 * rounded to cents before writing, while Subtotal, Discount and Rounding are written at full
 * four-decimal precision.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class Layby
    {
        private const string PriceFormat = "0.0000";
        
        public int Layby_Id { get; set; }
        public DateTime Layby_Date { get; set; }
        public DateTime Expiry_Date { get; set; }
        public int Staff_Id { get; set; }
        public int Customer_Id { get; set; }
        public string Transaction { get; set; }
        public int Original_Id { get; set; }
        public string Custom { get; set; }
        public string Comments { get; set; }
        public bool Closed { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Rounding { get; set; }
        public decimal Total_Ex { get; set; }
        public decimal Total_Inc { get; set; }
        /// <summary>
        /// Unlike DocketPackages, where Gp is a column, Gp is excluded from the layby insert.
        /// </summary>
        [NonDatabaseInsertableField] public decimal Gp { get; set; }
        
        [NonDatabaseInsertableField] public LaybyAddress DeliveryAddress { get; set; }
    
        [NonDatabaseInsertableField] public List<LaybyLine> LaybyLines { get; set; } = new List<LaybyLine>();
        [NonDatabaseInsertableField] public List<LaybyPackages> PackageLines { get; set; } = new List<LaybyPackages>();
    
        [NonDatabaseInsertableField] public AuditEmailTransactions AuditEmailTransaction { get; set; }

        /// <summary>
        /// Rounds to two places with midpoints away from zero, so 10.125 becomes 10.13 and -10.125
        /// becomes -10.13.
        /// </summary>
        private static decimal CleanCurrencyPrecision(decimal value) =>
            Math.Round(value, 2, MidpointRounding.AwayFromZero);

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(Layby));
            command.Parameters.Add("@Layby_Id", OleDbType.Integer).Value = Layby_Id;
            command.Parameters.Add("@Layby_Date", OleDbType.Date).Value = Layby_Date;
            command.Parameters.Add("@Expiry_Date", OleDbType.Date).Value = Expiry_Date;
            command.Parameters.Add("@Staff_Id", OleDbType.Integer).Value = Staff_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            // A null transaction code defaults to "LB" rather than an empty string.
            command.Parameters.Add("@Transaction", OleDbType.VarWChar, 2).Value = Transaction ?? "LB";
            command.Parameters.Add("@Original_Id", OleDbType.Integer).Value = Original_Id;
            command.Parameters.Add("@Custom", OleDbType.VarWChar, 20).Value = Custom ?? "";
            command.Parameters.Add("@Comments", OleDbType.VarWChar, 255).Value = Comments ?? "";
            // Written as -1 for true and 0 for false, the all-bits-set convention for true.
            command.Parameters.Add("@Closed", OleDbType.Boolean).Value = Closed ? -1 : 0;
            // These three are formatted without rounding, so 1.23456 is sent as "1.2346".
            command.Parameters.Add("@Subtotal", OleDbType.Currency).Value = Subtotal.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Discount", OleDbType.Currency).Value = Discount.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rounding", OleDbType.Currency).Value = Rounding.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // 12.345 is rounded to 12.35 and then formatted as "12.3500".
            command.Parameters.Add("@Total_Ex", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Ex).ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Total_Inc", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Inc).ToString(PriceFormat, CultureInfo.CurrentCulture);
           
            // Parameters follow the declaration order of the insertable properties, which the "?"
            // placeholders require.
            command.Prepare();
        }
    }
}
