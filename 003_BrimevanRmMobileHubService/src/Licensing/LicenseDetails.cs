/*
 * License data from the server; LicenseManager counts a license as a trial only when both
 * ExpiryDate and MaxUses are set.
 */
namespace Brimevan.Rm.MobileHub.Service.Licensing;

public record LicenseDetails
{
    public DateTime? ExpiryDate { get; init; }
    public int? MaxUses { get; init; }
    public int Uses { get; init; }
    public string Status { get; init; } = "";
    public int TransferCount { get; init; }
    public int MaxTransfers { get; init; } = 5;
}
