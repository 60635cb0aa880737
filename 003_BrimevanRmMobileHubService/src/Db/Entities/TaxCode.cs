/*
 * Converts prices between tax-exclusive and tax-inclusive using the code's Percentage, rounding to
 * four places.
 */
namespace Brimevan.Rm.MobileHub.Service.Db.Entities
{
    public class TaxCode
    {
        public string Code { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public double Percentage { get; set; }
        public int Tax_Type { get; set; }

        public decimal GetPriceInc(decimal priceEx)
        {
            // With a Percentage of 10 the rate is 1.1, so 10.00 gives 11.0000; Math.Round here
            // rounds halves to even.
            var rate = 1m + (decimal)(Percentage / 100.0);
            return Math.Round(priceEx * rate, 4);
        }

        public decimal GetPriceEx(decimal priceInc)
        {
            var rate = 1m + (decimal)(Percentage / 100.0);
            return rate == 0 ? priceInc : Math.Round(priceInc / rate, 4);
        }

        public decimal GetTaxRate()
        {
            return 1m + (decimal)(Percentage / 100.0);
        }
    }
}
