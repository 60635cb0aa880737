/*
 * Binds a docket line's description, keyed by Line_Id, to a prepared OleDb insert built from these
 * two properties; a null description is stored as an empty string.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class DocketDesc
    {
        public int Line_Id { get; set; }
        public string Description { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(DocketDesc), "");

            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Description", OleDbType.VarWChar, 40).Value = Description ?? "";
            command.Prepare();
        }
    }
}
