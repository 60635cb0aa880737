/*
 * Records one email sent about a transaction and binds its values, in column order, to a prepared
 * OleDb insert whose statement text is built from the given version string.
 */
using System;
using System.Data.OleDb;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class AuditEmailTransactions
    {
        public int Audit_Email_Id { get; set; }
        public DateTime Audit_Date { get; set; }
        public string Transaction_Type { get; set; }
        public int Transaction_Id { get; set; }
        public int Contact_Id { get; set; }
        public int Status { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public DateTime? Date_Created { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command, string version)
        {
            command.Parameters.Clear();
            // The version only reaches the statement builder. All nine parameters are added
            // whatever the version, so the built statement must list all nine columns for any
            // version passed here.
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(AuditEmailTransactions), version);
            
            command.Parameters.Add("@Audit_Email_Id", OleDbType.Integer).Value = Audit_Email_Id;
            // Audit_Date is not nullable, so an unset value goes out as the default DateTime
            // rather than falling back to the current time as Date_Created does.
            command.Parameters.Add("@Audit_Date", OleDbType.Date).Value = Audit_Date;
            command.Parameters.Add("@Transaction_Type", OleDbType.VarWChar, 255).Value = Transaction_Type ?? "";
            command.Parameters.Add("@Transaction_Id", OleDbType.Integer).Value = Transaction_Id;
            command.Parameters.Add("@Contact_Id", OleDbType.Integer).Value = Contact_Id;
            command.Parameters.Add("@Status", OleDbType.Integer).Value = Status;
            command.Parameters.Add("@Subject", OleDbType.VarWChar, 250).Value = Subject ?? "";
            command.Parameters.Add("@Message", OleDbType.VarWChar, 10000).Value = Message ?? "";
            // A missing creation date becomes the local time when the parameters are built.
            command.Parameters.Add("@Date_Created", OleDbType.Date).Value = Date_Created ?? DateTime.Now;
            
            command.Prepare();
        }
    }
}
