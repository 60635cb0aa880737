namespace Brimevan.Rm.MobileHub.Service.Db.Entities;

/// <summary>
/// Tax calculation type bitmask from RetailManager.
/// </summary>
public static class TaxType
{
    /// <summary>
    /// Flags combine by OR; for example, Exclusive | SalesTax is 3.
    /// </summary>
    public const int NoTax = 0x0;
    public const int Exclusive = 0x1;
    public const int SalesTax = 0x2;
}
