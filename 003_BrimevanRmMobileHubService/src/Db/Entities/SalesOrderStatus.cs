/*
 * Sales order states with explicit values: Cancelled is -1 and the others run 0 to 5.
 */
namespace Brimevan.Rm.MobileHub.Service.Db.Entities;
public enum SalesOrderStatus
{
    Cancelled = -1,
    Pending = 0,
    Accepted = 1,
    Refunded = 2,
    Active = 3,
    Converted = 4,
    Completed = 5
}
