/*
 * Holds one payment row against a docket and copies its fields, in column order, into a prepared
 * OLE DB insert command built from the class's own shape.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class Payments
    {
        private const string PriceFormat = "0.0000";

        public int Payment_Id { get; set; }
        public int Docket_Id { get; set; }
        public DateTime Docket_Date { get; set; }
        public string PaymentType { get; set; }
        public decimal Amount { get; set; }
        public string Drawer { get; set; }
        public byte Eft_Method { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(Payments), "");
            command.Parameters.Add("@Payment_Id", OleDbType.Integer).Value = Payment_Id;
            command.Parameters.Add("@Docket_Id", OleDbType.Integer).Value = Docket_Id;
            command.Parameters.Add("@Docket_Date", OleDbType.Date).Value = Docket_Date;
            command.Parameters.Add("@PaymentType", OleDbType.VarWChar, 15).Value = PaymentType ?? "";
            // Amount is sent as a four-decimal current-culture string, e.g. 12.5 becomes 12.5000,
            // or 12,5000 where the culture uses a comma separator.
            command.Parameters.Add("@Amount", OleDbType.Currency).Value = Amount.ToString(PriceFormat, System.Globalization.CultureInfo.CurrentCulture);
            command.Parameters.Add("@Drawer", OleDbType.VarWChar, 15).Value = Drawer ?? "";
            // Eft_Method is a byte, so its value always fits the unsigned tiny integer range of 0
            // to 255.
            command.Parameters.Add("@Eft_Method", OleDbType.UnsignedTinyInt).Value = Eft_Method;
            command.Prepare();
        }
    }
}
