/*
 * Five promotion states valued 0 to 4, with Inactive as the default.
 */
namespace Brimevan.Rm.MobileHub.Service.Model;
public enum PromotionStatus
{
    Inactive,
    Expired,
    Pending,
    Current,
    Active
}
