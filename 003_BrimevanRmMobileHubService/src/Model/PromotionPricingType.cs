/*
 * Three promotion pricing kinds valued 0 to 2, with Percentage as the default.
 */
namespace Brimevan.Rm.MobileHub.Service.Model
{
    public enum PromotionPricingType
    {
        Percentage,
        Dollar,
        Replacement
    }
}
