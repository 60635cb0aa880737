/*
 * Holds a docket's delivery address, checks whether it has enough content to store, and binds it
 * to a prepared OleDb insert whose statement depends on the target version. Three fields carry
 * PreTwelveVersionField and are bound only when the version check allows. This keeps the parameter
 * count equal to the number of columns in the built statement.
 */
using System.Data.OleDb;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class DocketAddress
    {
        public int Line_Id { get; set; }
        public int Docket_Id { get; set; }
        public int Customer_Id { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string Addr3 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Delivery_Date is kept as text, not a date, and is bound as a text parameter.
        /// </summary>
        public string Delivery_Date { get; set; }
        
        [PreTwelveVersionField]
        public string Attention { get; set; }
        [PreTwelveVersionField]
        public string CompanyName { get; set; }
        [PreTwelveVersionField]
        public string Comment { get; set; }

        /// <summary>
        /// An address is valid when any one of Addr1, Suburb or State has non-whitespace text.
        /// Addr2, Addr3, Postcode, Country and Phone do not count, so an address with only a
        /// Postcode returns false.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Addr1) || !string.IsNullOrWhiteSpace(Suburb) || !string.IsNullOrWhiteSpace(State);
        }

        public void AddSqlInsertParameters(OleDbCommand command, string version)
        {
            command.Parameters.Clear();
            // Parameters are cleared and then re-added in column order, because OLE DB binds by
            // position and the statement text varies with the version.
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(DocketAddress), version);

            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Docket_Id", OleDbType.Integer).Value = Docket_Id;
            command.Parameters.Add("@Customer_Id", OleDbType.Integer).Value = Customer_Id;
            command.Parameters.Add("@Addr1", OleDbType.VarWChar, 40).Value = Addr1 ?? "";
            command.Parameters.Add("@Addr2", OleDbType.VarWChar, 40).Value = Addr2 ?? "";
            command.Parameters.Add("@Addr3", OleDbType.VarWChar, 40).Value = Addr3 ?? "";
            command.Parameters.Add("@Suburb", OleDbType.VarWChar, 40).Value = Suburb ?? "";
            command.Parameters.Add("@State", OleDbType.VarWChar, 30).Value = State ?? "";
            command.Parameters.Add("@Postcode", OleDbType.VarWChar, 10).Value = Postcode ?? "";
            command.Parameters.Add("@Country", OleDbType.VarWChar, 20).Value = Country ?? "";
            command.Parameters.Add("@Phone", OleDbType.VarWChar, 20).Value = Phone ?? "";
            command.Parameters.Add("@Delivery_Date", OleDbType.VarWChar, 15).Value = Delivery_Date ?? "";

            // The version is parsed with the current culture, so a string like "12.0" may parse
            // differently depending on locale. Only a version of 11 or lower leaves these three
            // columns out, as CreateStatementInsert does, so an older schema only gets the base fields.
            if (!double.TryParse(version, out var ver) || ver > 11.0)
            {
                command.Parameters.Add("@Attention", OleDbType.VarWChar, 40).Value = Attention ?? "";
                command.Parameters.Add("@CompanyName", OleDbType.VarWChar, 40).Value = CompanyName ?? "";
                command.Parameters.Add("@Comment", OleDbType.VarWChar, 40).Value = Comment ?? "";
            }

            command.Prepare();
        }
    }
}
