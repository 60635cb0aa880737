/*
 * Names twenty table kinds covering audit, customer, docket, sales order, layby, payment and
 * promotion data, numbered from zero in the order declared.
 */
namespace Brimevan.Rm.MobileHub.Service.Db.Entities;
public enum RmTableTypes
{
    Audit,
    Customer,
    CustomerAddress,
    Docket,
    DocketAddress,
    DocketDesc,
    DocketLine,
    DocketPackages,
    Payments,
    SalesOrder,
    SalesOrderAddress,
    SalesOrderDesc,
    SalesOrderLine,
    AuditEmailTransactions,
    PromotionActivity,
    Layby,
    LaybyAddress,
    LaybyDesc,
    LaybyLine,
    LaybyPackages
}
