/*
 * Sales order line states with explicit values: Cancelled is -1 and the rest run 0 to 4.
 */
namespace Brimevan.Rm.MobileHub.Service.Db.Entities;
public enum SalesOrderLineStatus
{
    Cancelled = -1,
    NotOnOrder = 0,
    OnOrder = 1,
    BackOrder = 2,
    Received = 3,
    Collected = 4
}
