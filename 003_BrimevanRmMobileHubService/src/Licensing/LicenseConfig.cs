/*
 * Licensing state that LicenseManager loads, changes and saves back as one record. It holds the
 * protected key and license ID, the outcome of the last online validation, the trial stocktake
 * counters and the transfer counters.
 */
namespace Brimevan.Rm.MobileHub.Service.Licensing;

public sealed class LicenseConfig
{
    public string Account { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string LicenseKeyProtected { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public DateTime LastValidatedUtc { get; set; } = DateTime.MinValue;
    public bool LastValid { get; set; }
    public string LastCode { get; set; } = "";
    public string LastDetail { get; set; } = "";
    public DateTime? TrialStartedUtc { get; set; }
    public bool HasBeenActivated { get; set; }
    public bool IsTrialLicense { get; set; }
    public int StocktakeItemLimit { get; set; }
    public int StocktakeItemsUsed { get; set; }
    /// <summary>
    /// Clamped at zero, so a limit of 100 with 120 used gives 0, not -20.
    /// </summary>
    public int StocktakeItemsRemaining => Math.Max(0, StocktakeItemLimit - StocktakeItemsUsed);
    public DateTime LastEntitlementSyncUtc { get; set; } = DateTime.MinValue;
    public int TransferCount { get; set; }
    /// <summary>
    /// Defaults to 5 until GetTransferInfoAsync or TransferAsync stores the server's value.
    /// </summary>
    public int MaxTransfers { get; set; } = 5;
    public int TransfersRemaining => Math.Max(0, MaxTransfers - TransferCount);
}
