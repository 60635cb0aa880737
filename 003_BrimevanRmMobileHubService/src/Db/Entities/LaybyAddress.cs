/*
 * Holds a delivery address row tied to a layby by Layby_Id. IsValid reports whether enough address
 * data exists to be worth storing, and AddSqlInsertParameters writes every field as a sized text
 * column, replacing nulls with empty strings.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class LaybyAddress
    {
        public int Line_Id { get; set; }
        public int Layby_Id { get; set; }
        public string Addr1 { get; set; }
        public string Addr2 { get; set; }
        public string Addr3 { get; set; }
        public string Suburb { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        /// <summary>
        /// Stored and bound as text of up to 15 characters, not as a date.
        /// </summary>
        public string Delivery_Date { get; set; }
        public string Attention { get; set; }
        public string CompanyName { get; set; }
        public string Comment { get; set; }
        
        /// <summary>
        /// Returns true when at least one of Addr1, Suburb or State holds non-whitespace text. An
        /// address with only a postcode or phone returns false.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(Addr1) ||
                   !string.IsNullOrWhiteSpace(Suburb) ||
                   !string.IsNullOrWhiteSpace(State);
        }

        public void AddSqlInsertParameters(OleDbCommand command, string version)
        {
            // Clearing the parameters first keeps the positional placeholders aligned when the
            // command is reused.
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(LaybyAddress));
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Layby_Id", OleDbType.Integer).Value = Layby_Id;
            // Each size matches its column's text limit, and null becomes an empty string so no
            // DBNull is written.
            command.Parameters.Add("@Addr1", OleDbType.VarWChar, 40).Value = Addr1 ?? "";
            command.Parameters.Add("@Addr2", OleDbType.VarWChar, 40).Value = Addr2 ?? "";
            command.Parameters.Add("@Addr3", OleDbType.VarWChar, 40).Value = Addr3 ?? "";
            command.Parameters.Add("@Suburb", OleDbType.VarWChar, 40).Value = Suburb ?? "";
            command.Parameters.Add("@State", OleDbType.VarWChar, 30).Value = State ?? "";
            command.Parameters.Add("@Postcode", OleDbType.VarWChar, 10).Value = Postcode ?? "";
            command.Parameters.Add("@Country", OleDbType.VarWChar, 20).Value = Country ?? "";
            command.Parameters.Add("@Phone", OleDbType.VarWChar, 20).Value = Phone ?? "";
            command.Parameters.Add("@Delivery_Date", OleDbType.VarWChar, 15).Value = Delivery_Date ?? ""; 
            command.Parameters.Add("@Attention", OleDbType.VarWChar, 40).Value = Attention ?? ""; 
            command.Parameters.Add("@CompanyName", OleDbType.VarWChar, 40).Value = CompanyName ?? ""; 
            command.Parameters.Add("@Comment", OleDbType.VarWChar, 40).Value = Comment ?? ""; 
        
            command.Prepare();
        }
    }
}
