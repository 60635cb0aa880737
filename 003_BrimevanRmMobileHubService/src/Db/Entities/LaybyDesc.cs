/*
 * Holds a layby line description and writes its line id and text as a two-column positional
 * insert.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class LaybyDesc
    {
        public int Line_Id { get; set; }
        public string Description { get; set; }
        
        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(LaybyDesc));
            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            // Sized to 40 characters; a null description is stored as an empty string.
            command.Parameters.Add("@Description", OleDbType.VarWChar, 40).Value = Description ?? "";
            command.Prepare();
        }
    }
}
