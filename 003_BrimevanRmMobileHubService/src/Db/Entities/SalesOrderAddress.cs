/*
 * Holds one delivery address for a sales order, with a check that some address data was given, and
 * fills a prepared OLE DB insert command with its fields in column order. Every text field is sent
 * with a declared maximum length, and null values are stored as empty strings.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class SalesOrderAddress
    {
        public int Line_Id { get; set; }
        public int SalesOrder_Id { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string Addr3 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Delivery_Date { get; set; }
        public string Attention { get; set; }
        public string CompanyName { get; set; }
        public string Comment { get; set; }

        public bool IsValid()
        {
            // An address counts as present when at least one of Addr1, Suburb or State has
            // non-whitespace text; Postcode, Phone and the other fields do not count on their own,
            // e.g. an address with only a Postcode gives false.
            return !string.IsNullOrWhiteSpace(Addr1) || !string.IsNullOrWhiteSpace(Suburb) || !string.IsNullOrWhiteSpace(State);
        }

        public void AddSqlInsertParameters(OleDbCommand command, string version)
        {
            command.Parameters.Clear();

            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(SalesOrderAddress), "");

            // Because OLE DB fills placeholders by position, this order must follow the generated
            // column order.
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@SalesOrder_Id", OleDbType.Integer).Value = SalesOrder_Id;
            command.Parameters.Add("@Addr1", OleDbType.VarWChar, 40).Value = Addr1 ?? "";
            command.Parameters.Add("@Addr2", OleDbType.VarWChar, 40).Value = Addr2 ?? "";
            command.Parameters.Add("@Addr3", OleDbType.VarWChar, 40).Value = Addr3 ?? "";
            command.Parameters.Add("@Suburb", OleDbType.VarWChar, 40).Value = Suburb ?? "";
            command.Parameters.Add("@State", OleDbType.VarWChar, 30).Value = State ?? "";
            command.Parameters.Add("@Postcode", OleDbType.VarWChar, 10).Value = Postcode ?? "";
            command.Parameters.Add("@Country", OleDbType.VarWChar, 20).Value = Country ?? "";
            command.Parameters.Add("@Phone", OleDbType.VarWChar, 20).Value = Phone ?? "";
            // Delivery_Date is a plain string here and is written as text of up to 15 characters,
            // not as a date.
            command.Parameters.Add("@Delivery_Date", OleDbType.VarWChar, 15).Value = Delivery_Date ?? "";
            command.Parameters.Add("@Attention", OleDbType.VarWChar, 40).Value = Attention ?? "";
            command.Parameters.Add("@CompanyName", OleDbType.VarWChar, 40).Value = CompanyName ?? "";
            command.Parameters.Add("@Comment", OleDbType.VarWChar, 40).Value = Comment ?? "";

            command.Prepare();
        }
    }
}
