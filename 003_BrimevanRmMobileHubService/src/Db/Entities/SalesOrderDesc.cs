/*
 * Holds a replacement description for a sales order line, keyed by Line_Id, and fills a prepared
 * OLE DB insert with it; a null description is stored as empty text.
 */
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class SalesOrderDesc
    {
        public int Line_Id { get; set; }
        public string Description { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            command.Parameters.Clear();

            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(SalesOrderDesc), "");

            command.Parameters.Add("@Line_Id", OleDbType.Integer).Value = Line_Id;
            command.Parameters.Add("@Description", OleDbType.VarWChar, 40).Value = Description ?? "";

            command.Prepare();
        }
    }
}
