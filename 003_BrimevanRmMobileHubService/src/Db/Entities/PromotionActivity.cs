/*
 * Records one promotion activity row, a stock movement tied to a promotion item together with its
 * sell and RRP figures, and fills an OLE DB command with a hand-written insert for it. Unlike the
 * other entities, which build their statement from the type, this statement text is fixed here.
 * The column list and the parameter list below therefore have to be kept in step by hand.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class PromotionActivity
    {
        private const string PriceFormat = "0.0000";

        public int Activity_Id { get; set; }
        public int Promotions_Items_Id { get; set; }
        public double Stock_Id { get; set; }
        public string Type { get; set; }
        public int Type_Id { get; set; }
        public int TypeLine_Id { get; set; }
        public DateTime Activity_Date { get; set; }
        public double Movement { get; set; }
        public decimal Sell_Inc { get; set; }
        public decimal Sell_Inc_Gp { get; set; }
        public decimal Rrp { get; set; }
        public decimal Rrp_Gp { get; set; }
        public int Price_Type { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();

            // The thirteen question marks are filled positionally in the order the parameters are
            // added below, so a new column needs a list entry, a placeholder and a parameter, each
            // at the same position.
            command.CommandText = @"Insert Into [Promotion_Activity](
            [Activity_Id],[Promotions_Items_Id],[Stock_Id],[Type],[Type_Id],[TypeLine_Id],
            [Activity_Date],[Movement],[Sell_Inc],[Sell_Inc_Gp],[Rrp],[Rrp_Gp],[Price_Type])
            Values(?,?,?,?,?,?,?,?,?,?,?,?,?)";

            command.Parameters.Add("@Activity_Id", OleDbType.Integer).Value = Activity_Id;
            command.Parameters.Add("@Promotions_Items_Id", OleDbType.Integer).Value = Promotions_Items_Id;
            command.Parameters.Add("@Stock_Id", OleDbType.Double).Value = Stock_Id;
            // Type is declared as up to two characters, and a null Type is stored as an empty
            // string rather than a database null.
            command.Parameters.Add("@Type", OleDbType.VarWChar, 2).Value = Type ?? "";
            command.Parameters.Add("@Type_Id", OleDbType.Integer).Value = Type_Id;
            command.Parameters.Add("@TypeLine_Id", OleDbType.Integer).Value = TypeLine_Id;
            command.Parameters.Add("@Activity_Date", OleDbType.Date).Value = Activity_Date;
            command.Parameters.Add("@Movement", OleDbType.Double).Value = Movement;
            // Currency values go in as four-decimal current-culture strings, the culture the
            // provider reads them back in.
            command.Parameters.Add("@Sell_Inc", OleDbType.Currency).Value = Sell_Inc.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Sell_Inc_Gp", OleDbType.Currency).Value = Sell_Inc_Gp.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp", OleDbType.Currency).Value = Rrp.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Rrp_Gp", OleDbType.Currency).Value = Rrp_Gp.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            // Price_Type is added last to match the final column and placeholder.
            command.Parameters.Add("@Price_Type", OleDbType.Integer).Value = Price_Type;

            command.Prepare();
        }
    }
}
