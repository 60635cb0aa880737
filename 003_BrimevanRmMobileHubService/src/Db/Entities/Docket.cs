/*
 * Models a sales docket header together with its lines, packages, payments, delivery address and
 * email audit record. Only the header columns are bound to a prepared OleDb insert. The child
 * collections and related objects carry the non-insertable attribute and get no parameters here.
 * Money fields are sent as four-decimal text in the current culture, and only the two totals are
 * first rounded to cents.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class Docket
    {
        /// <summary>
        /// IsDirty has no parameter in the insert, and nothing in this class sets or reads it.
        /// </summary>
        [NonDatabaseInsertableField]
        public bool IsDirty { get; set; }
        
        public int Docket_Id { get; set; }
        public DateTime Docket_Date { get; set; }
        public int Staff_Id { get; set; }
        public int Customer_Id { get; set; }
        public string Transaction { get; set; }
        public string Custom { get; set; }
        public int Payment_Id { get; set; }
        public int Original_Id { get; set; }
        public int Origin { get; set; }
        public string Drawer { get; set; }
        public string Comments { get; set; }
        public decimal Subtotal { get; set; }
        public decimal Discount { get; set; }
        public decimal Rounding { get; set; }
        public decimal Total_Ex { get; set; }
        public decimal Total_Inc { get; set; }
        public decimal Gp { get; set; }
        public decimal Commission { get; set; }
        public decimal Bonus { get; set; }
        public bool Archive { get; set; }
        public int Terminal_Id { get; set; }
        public int Receipt_Id { get; set; }

        [NonDatabaseInsertableField]
        public List<DocketLine> DocketLines { get; set; } = new List<DocketLine>();

        [NonDatabaseInsertableField]
        public List<DocketPackages> PackageLines { get; set; } = new List<DocketPackages>();

        [NonDatabaseInsertableField]
        public List<Payments> Payments { get; set; } = new List<Payments>();

        /// <summary>
        /// DeliveryAddress and AuditEmailTransaction have no initializer and stay null until
        /// assigned.
        /// </summary>
        [NonDatabaseInsertableField]
        public DocketAddress DeliveryAddress { get; set; }

        [NonDatabaseInsertableField]
        public AuditEmailTransactions AuditEmailTransaction { get; set; }

        /// <summary>
        /// Four decimal places match the precision of the Currency type.
        /// </summary>
        private const string PriceFormat = "0.0000";

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            // OLE DB binds by position, so each Add below must follow the column order of the
            // statement built on the next line.
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(Docket), "");

            command.Parameters.Add("@Docket_Id", OleDbType.Integer).Value = Docket_Id;
            // Docket_Date is not nullable and is sent as is, with no fallback to the current time.
            command.Parameters.Add("@Docket_Date", OleDbType.Date).Value = Docket_Date;
            command.Parameters.Add("@Staff_Id", OleDbType.Integer).Value = Staff_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Transaction", OleDbType.VarWChar, 2).Value = Transaction ?? "";
            command.Parameters.Add("@Custom", OleDbType.VarWChar, 20).Value = Custom ?? "";
            command.Parameters.Add("@Payment_Id", OleDbType.Integer).Value = Payment_Id;
            command.Parameters.Add("@Original_Id", OleDbType.Integer).Value = Original_Id;
            command.Parameters.Add("@Origin", OleDbType.Integer).Value = Origin;
            // The drawer parameter here is declared with size 1, against 8 for the audit record's
            // drawer.
            command.Parameters.Add("@Drawer", OleDbType.VarWChar, 1).Value = Drawer ?? "";
            command.Parameters.Add("@Comments", OleDbType.VarWChar, 255).Value = Comments ?? "";
            // Money values are passed as text with four decimal places in the current culture,
            // the culture the provider reads Currency text in.
            command.Parameters.Add("@Subtotal", OleDbType.Currency).Value = Subtotal.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Discount", OleDbType.Currency).Value = Discount.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rounding", OleDbType.Currency).Value = Rounding.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // Only the totals are rounded to cents before formatting. Total_Ex 10.125 becomes
            // 10.13 and is sent as "10.1300" under an en-US culture.
            command.Parameters.Add("@Total_Ex", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Ex).ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Total_Inc", OleDbType.Currency).Value = CleanCurrencyPrecision(Total_Inc).ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Gp", OleDbType.Currency).Value = Gp.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Commission", OleDbType.Currency).Value = Commission.ToString(PriceFormat, CultureInfo.CurrentCulture);
            command.Parameters.Add("@Bonus", OleDbType.Currency).Value = Bonus.ToString(PriceFormat, CultureInfo.CurrentCulture);
            // True is sent as -1, the OLE DB VARIANT_TRUE value, and false as 0.
            command.Parameters.Add("@Archive", OleDbType.Boolean).Value = Archive ? -1 : 0;
            command.Parameters.Add("@Terminal_Id", OleDbType.Integer).Value = Terminal_Id;
            command.Parameters.Add("@Receipt_Id", OleDbType.Integer).Value = Receipt_Id;

            command.Prepare();
        }

        /// <summary>
        /// Rounds to two places with the midpoint away from zero. So 2.345 becomes 2.35 and -2.345
        /// becomes -2.35, where default banker's rounding would give 2.34 and -2.34.
        /// </summary>
        private static decimal CleanCurrencyPrecision(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }
    }
}
