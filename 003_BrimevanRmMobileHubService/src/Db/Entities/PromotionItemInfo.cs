/*
 * Carries an item id, its promotion id and its price type together.
 */
namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class PromotionItemInfo
    {
        public int ItemsId { get; set; }
        public int PromotionId { get; set; }
        public int PriceType { get; set; }
    }
}
