/*
 * Holds one stock movement record and binds it to a prepared OleDb insert. It also builds SQL text
 * that applies its Movement to the matching Stock row. The insert and the adjustment strings are
 * independent of each other, and the adjustment strings read only Movement and Stock_Id.
 */
using System;
using System.Data.OleDb;
using System.Globalization;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class Audit
    {
        public int Audit_Id { get; set; }
        public string Drawer { get; set; }
        public DateTime? Audit_Date { get; set; }
        public int Source_Id { get; set; }
        public string Tran_Type { get; set; }
        public double Stock_Id { get; set; }
        public double Movement { get; set; }
        /// <summary>
        /// Stock_Value carries the non-insertable attribute and gets no parameter below, so this
        /// insert does not write it.
        /// </summary>
        [NonDatabaseInsertableField]
        public decimal Stock_Value { get; set; }
        public bool Exported { get; set; }

        public void AddSqlInsertParameters(OleDbCommand command)
        {
            // Parameters are cleared first so one command can be reused for many rows. OLE DB
            // binds parameters by position, so the Add order must match the column order of the
            // generated INSERT.
            command.Parameters.Clear();
            command.CommandText = new EntityHelper().CreateStatementInsert(typeof(Audit), "");

            command.Parameters.Add("@Audit_Id", OleDbType.Integer).Value = Audit_Id;
            command.Parameters.Add("@Drawer", OleDbType.VarWChar, 8).Value = Drawer ?? "";
            // A missing Audit_Date is stamped with the local time at the moment the parameters are
            // built.
            command.Parameters.Add("@Audit_Date", OleDbType.Date).Value = Audit_Date ?? DateTime.Now;
            command.Parameters.Add("@Source_Id", OleDbType.Integer).Value = Source_Id;
            command.Parameters.Add("@Tran_Type", OleDbType.VarWChar, 2).Value = Tran_Type ?? "";
            command.Parameters.Add("@Stock_Id", OleDbType.Double).Value = Stock_Id;
            command.Parameters.Add("@Movement", OleDbType.Double).Value = Movement;
            // True is sent as -1, the OLE DB VARIANT_TRUE value, and false as 0.
            command.Parameters.Add("@Exported", OleDbType.Boolean).Value = Exported ? -1 : 0;

            command.Prepare();
        }
        
        public string SqlStockAdjustment()
        {
            // Invariant culture keeps the decimal point a dot whatever the locale. Movement -3 on
            // Stock_Id 1042 gives "quantity = quantity + -3 ... where stock_id = 1042", which
            // lowers stock by 3.
            return "Update Stock set quantity = quantity + " +  Movement.ToString(CultureInfo.InvariantCulture) + ", date_modified = Now() where stock_id = " + Stock_Id.ToString(CultureInfo.InvariantCulture);
        }
        
        public string SqlStockAdjustmentOnSalesOrder(bool isPackage = false)
        {
            // A zero movement yields an empty string, which callers must treat as nothing to run.
            if (Movement == 0) return string.Empty;
            
            // For a package, only the sales-order quantity is reduced by Movement. Movement 4
            // gives "salesorder_qty - 4" and leaves quantity alone.
            if (isPackage) 
                return "Update Stock set salesorder_qty = salesorder_qty - " + Movement.ToString(CultureInfo.InvariantCulture) + ", date_modified = Now() where stock_id = " + Stock_Id.ToString(CultureInfo.InvariantCulture);
                
            // Otherwise the same amount moves between the two columns. Movement -2 makes quantity
            // fall by 2 and salesorder_qty rise by 2, since subtracting -2 adds 2.
            return $"Update Stock set quantity = quantity + {Movement.ToString(CultureInfo.InvariantCulture)}, salesorder_qty = salesorder_qty - {Movement.ToString(CultureInfo.InvariantCulture)}, date_modified = Now() where stock_id = {Stock_Id.ToString(CultureInfo.InvariantCulture)}";
        }
    }
}
