/*
 * Keeps a locally stored license record in step with a remote licensing service reached through
 * the _keygen client. Most public methods load a fresh LicenseConfig from the store, call the
 * server with the unprotected key if they need to, change fields and save the whole record back,
 * so no state is cached between calls. Activation validates the key against this machine's
 * fingerprint and activates the machine, first removing any stale registrations that hold the same
 * fingerprint. It then re-validates and saves the key, trial flag and stocktake counts. Transfer
 * deactivates the license's machines before running activation here, and GetLicenseStatus judges
 * from the saved record alone.
 */
using System.Net.Http;

namespace Brimevan.Rm.MobileHub.Service.Licensing;

public sealed class LicenseManager
{
    private readonly LicenseStore _store;
    private readonly KeygenClient _keygen;
    /// <summary>
    /// Account name passed into RegisterOrActivateAsync by TransferAsync, whose caller supplies no
    /// account.
    /// </summary>
    private readonly string _account;

    public const int TrialDays = 60;

    /// <summary>
    /// Builds the service folder under local application data and creates it;
    /// Directory.CreateDirectory does nothing if the folder already exists, so repeated calls are
    /// harmless.
    /// </summary>
    public static string GetDefaultRootPath()
    {
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Brimevan.Rm.MobileHub.Service");
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Each manager creates its own HttpClient. The base URL has its trailing slashes trimmed and
    /// exactly one added, so "base/v1//" becomes "base/v1/" and relative request paths resolve
    /// beneath it. A blank or whitespace token is passed on as null.
    /// </summary>
    public LicenseManager(string rootPath, string account, string? productToken = null)
    {
        _account = account;
        _store = new LicenseStore(rootPath);
        var http = new HttpClient { BaseAddress = new Uri(Helpers.AppConfig.Instance.KeygenBaseUrl.TrimEnd('/') + "/") };
        var token = string.IsNullOrWhiteSpace(productToken) ? null : productToken;
        _keygen = new KeygenClient(http, account, token);
    }

    public LicenseConfig? LoadConfig() => _store.Load();

    public bool IsLicenseFilePresent()
    {
        return _store.Exists();
    }

    /// <summary>
    /// True only when a record exists and holds a non-blank protected key; activation state is not
    /// checked.
    /// </summary>
    public bool HasStoredLicenseKey()
    {
        var cfg = _store.Load();
        return cfg != null && !string.IsNullOrWhiteSpace(cfg.LicenseKeyProtected);
    }

    /// <summary>
    /// No stored key means nothing to validate, so the check is never due. DateTime.MinValue marks
    /// "never validated" and is always due. Otherwise, with a 24-hour interval and a last
    /// validation 25 hours ago, it returns true.
    /// </summary>
    public bool IsOnlineValidationDue(TimeSpan interval)
    {
        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.LicenseKeyProtected))
        {
            return false;
        }

        if (cfg.LastValidatedUtc == DateTime.MinValue)
        {
            return true;
        }

        return DateTime.UtcNow - cfg.LastValidatedUtc >= interval;
    }

    /// <summary>
    /// A not-due check reports ok with code SKIPPED. This includes the case of no stored key,
    /// because IsOnlineValidationDue returns false then.
    /// </summary>
    public async Task<(bool ok, string code, string detail)> ValidateInstalledIfDueAsync(TimeSpan interval, CancellationToken ct)
    {
        if (!IsOnlineValidationDue(interval))
        {
            return (true, "SKIPPED", "Online validation not due.");
        }

        return await ValidateInstalledAsync(ct);
    }

    /// <summary>
    /// Writes a blank, not-yet-activated record only when none exists; an existing record is left
    /// untouched.
    /// </summary>
    public void EnsureTrialInitialized()
    {
        var cfg = _store.Load();
        if (cfg == null)
        {
            cfg = new LicenseConfig
            {
                HasBeenActivated = false
            };
            _store.Save(cfg);
        }
    }

    /// <summary>
    /// Needs a non-blank code, key and license ID, or it returns without change. It overwrites only
    /// the limit and sync time; StocktakeItemsUsed keeps its local value.
    /// </summary>
    public async Task SyncStocktakeEntitlementAsync(string entitlementCode, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(entitlementCode))
        {
            return;
        }

        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.LicenseKeyProtected) || string.IsNullOrWhiteSpace(cfg.LicenseId))
        {
            return;
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        var limit = await _keygen.GetEntitlementLimitAsync(licenseKey, cfg.LicenseId, entitlementCode, ct);
        cfg.StocktakeItemLimit = limit;
        cfg.LastEntitlementSyncUtc = DateTime.UtcNow;
        _store.Save(cfg);
    }

    /// <summary>
    /// Local quota check with no server call. Non-positive counts, non-trial licenses and a limit
    /// of 0 or less are all allowed without counting. With a limit of 100 and 95 used, a count of
    /// 10 gives 105 and is refused with nothing saved, while a count of 5 reaches 100 and is saved.
    /// </summary>
    public bool TryConsumeStocktakeItems(int count)
    {
        if (count <= 0)
        {
            return true;
        }

        var cfg = _store.Load();
        if (cfg == null || !cfg.IsTrialLicense)
        {
            return true;
        }

        if (cfg.StocktakeItemLimit <= 0)
        {
            return true;
        }

        var nextUsed = cfg.StocktakeItemsUsed + count;
        if (nextUsed > cfg.StocktakeItemLimit)
        {
            return false;
        }

        cfg.StocktakeItemsUsed = nextUsed;
        _store.Save(cfg);
        return true;
    }

    /// <summary>
    /// Works only from the last saved validation result, with no network call. It returns Invalid,
    /// Licensed or Suspended, with DaysRemaining 0 each time.
    /// </summary>
    public LicenseStatus GetLicenseStatus()
    {
        var cfg = _store.Load();
        if (cfg == null)
        {
            return new LicenseStatus(LicenseState.Invalid, 0, Detail: "No license found. Please activate.");
        }

        if (cfg.HasBeenActivated)
        {
            if (cfg.LastValid)
            {
                return new LicenseStatus(LicenseState.Licensed, 0);
            }
            else
            {
                // User was activated but license is now invalid/suspended/expired
                return new LicenseStatus(LicenseState.Suspended, 0, Code: cfg.LastCode, Detail: cfg.LastDetail);
            }
        }

        return new LicenseStatus(LicenseState.Invalid, 0, Detail: "License not activated. Please register.");
    }

    /// <summary>
    /// Online check of the installed key. A missing record is created as not activated, so later
    /// calls find a file.
    /// </summary>
    public async Task<(bool ok, string code, string detail)> ValidateInstalledAsync(CancellationToken ct)
    {
        var cfg = _store.Load();
        if (cfg == null)
        {
            cfg = new LicenseConfig
            {
                HasBeenActivated = false
            };
            _store.Save(cfg);
            return (false, "NO_LICENSE", "No license found. Please activate.");
        }

        // An activated record whose key has been cleared is reported as SUSPENDED rather than
        // NO_LICENSE.
        if (string.IsNullOrEmpty(cfg.LicenseKeyProtected))
        {
            if (cfg.HasBeenActivated)
            {
                return (false, "SUSPENDED", "License was deactivated. Please re-activate.");
            }

            return (false, "NO_LICENSE", "No license found. Please activate.");
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        var fingerprint = FingerprintProvider.GetFingerprint();

        // The license ID returned by validation is not needed here and is discarded.
        var (ok, code, detail, _) = await _keygen.ValidateAsync(licenseKey, fingerprint, ct);

        // The outcome is saved whether it passed or failed. HasBeenActivated is only ever set,
        // never cleared, so a later failure makes GetLicenseStatus report Suspended.
        cfg.Fingerprint = fingerprint;
        cfg.LastValidatedUtc = DateTime.UtcNow;
        cfg.LastValid = ok;
        cfg.LastCode = code;
        cfg.LastDetail = detail;
        if (ok)
        {
            cfg.HasBeenActivated = true;
        }
        _store.Save(cfg);
        return (ok, code, detail);
    }

    /// <summary>
    /// Returns isConflict true when the caller should offer a transfer instead.
    /// </summary>
    public async Task<(bool ok, string code, string detail, bool isConflict)> RegisterOrActivateAsync(string account, string licenseKeyInput, string? licenseIdInput, CancellationToken ct)
    {
        var fingerprint = FingerprintProvider.GetFingerprint();
        var (ok, code, detail, licenseIdFromApi) = await _keygen.ValidateAsync(licenseKeyInput, fingerprint, ct);
        // NO_MACHINE means the key is valid but this fingerprint has no activation yet, so it is
        // one of the codes allowed to continue to activation. Any other failing code is returned
        // unchanged.
        var isFingerprintScopeMismatch = code == "FINGERPRINT_SCOPE_MISMATCH";
        var isConflict = code == "NO_MACHINE";

        var canProceed = ok || isFingerprintScopeMismatch || isConflict;
        if (!canProceed)
        {
            return (false, code, detail, false);
        }

        // A scope mismatch stops here with isConflict true; no activation is attempted.
        if (isFingerprintScopeMismatch)
        {
            // License is already registered with a different machine fingerprint — user should use Transfer.
            return (false, code, "This license is registered on another machine. Use Transfer to move it here.", true);
        }

        // An explicit license ID from the caller takes precedence over the one found by
        // validation.
        var licenseId = !string.IsNullOrWhiteSpace(licenseIdInput) ? licenseIdInput : licenseIdFromApi;
        if (string.IsNullOrWhiteSpace(licenseId))
        {
            return (false, "NO_LICENSE_ID", "Could not determine licenseId from Keygen.", false);
        }

        try
        {
            // The catch filters match on message text. A fingerprint-taken error leads to a
            // cleanup: every listed machine with this exact fingerprint is deactivated, then
            // activation is retried once. Any failure in that cleanup ends in
            // FINGERPRINT_CLEANUP_FAILED.
            await _keygen.ActivateMachineAsync(licenseKeyInput, licenseId, fingerprint, "Windows", Environment.MachineName, ct);
        }
        catch (Exception ex) when (ex.Message.Contains("FINGERPRINT_TAKEN") || (ex.Message.Contains("fingerprint") && ex.Message.Contains("taken")))
        {
            // Fingerprint is already taken by another machine registration on this license.
            // Deactivate the registration(s) holding this fingerprint and retry.
            try
            {
                var machines = await _keygen.ListMachinesAsync(licenseKeyInput, licenseId, ct);
                foreach (var (machineId, machineFp) in machines)
                {
                    if (machineFp == fingerprint)
                    {
                        await _keygen.DeactivateMachineAsync(licenseKeyInput, machineId, ct);
                    }
                }
                await _keygen.ActivateMachineAsync(licenseKeyInput, licenseId, fingerprint, "Windows", Environment.MachineName, ct);
            }
            catch (Exception retryEx)
            {
                return (false, "FINGERPRINT_CLEANUP_FAILED", "Could not clean up old machine registration: " + retryEx.Message, false);
            }
        }
        catch (Exception ex)
        {
            // A machine-limit error is flagged as a conflict for Transfer. A message containing
            // "409" is not returned as a failure and falls through to re-validation, which decides
            // the result.
            if (ex.Message.Contains("MACHINE_LIMIT") || ex.Message.Contains("machine limit", StringComparison.OrdinalIgnoreCase))
            {
                return (false, "MACHINE_LIMIT", "Machine limit reached. Use Transfer to move license.", true);
            }
            if (!ex.Message.Contains("409"))
            {
                return (false, "ACTIVATE_FAILED", ex.Message, false);
            }
        }

        // Re-validate after activation and check for fingerprint scope issues.
        var (okAfter, codeAfter, detailAfter, _) = await _keygen.ValidateAsync(licenseKeyInput, fingerprint, ct);
        // isConflict is true here only if the fingerprint scope still mismatches after activation.
        if (!okAfter)
        {
            var stillMismatch = codeAfter == "FINGERPRINT_SCOPE_MISMATCH";
            return (false, codeAfter, detailAfter, stillMismatch);
        }

        // Fetch license details to determine if this is a trial (expiry + maxUses present)
        var licenseDetails = await _keygen.GetLicenseDetailsAsync(licenseKeyInput, licenseId, ct);
        // Trial means the license has both an expiry date and a use cap.
        var isTrial = licenseDetails.ExpiryDate.HasValue && licenseDetails.MaxUses.HasValue;

        // The existing record is reused so that fields not set below, such as TrialStartedUtc and
        // the transfer counters, keep their values.
        var saved = _store.Load() ?? new LicenseConfig();
        saved.Account = account;
        saved.LicenseId = licenseId;
        saved.LicenseKeyProtected = LicenseStore.Protect(licenseKeyInput);
        saved.Fingerprint = fingerprint;
        saved.LastValidatedUtc = DateTime.UtcNow;
        saved.LastValid = true;
        saved.LastCode = "";
        saved.LastDetail = "Activated successfully.";
        saved.HasBeenActivated = true;
        saved.IsTrialLicense = isTrial;
        // The ! holds because isTrial is true only when MaxUses has a value. Non-trial licenses
        // get a limit of 0, which TryConsumeStocktakeItems treats as unlimited.
        saved.StocktakeItemLimit = isTrial ? licenseDetails.MaxUses!.Value : 0;
        saved.StocktakeItemsUsed = isTrial ? licenseDetails.Uses : 0;
        saved.LastEntitlementSyncUtc = isTrial ? DateTime.UtcNow : DateTime.MinValue;
        _store.Save(saved);

        return (true, "", "Activated successfully.", false);
    }

    /// <summary>
    /// Validation uses the literal fingerprint "transfer-check" only to learn the license ID; its
    /// ok, code and detail are ignored.
    /// </summary>
    public async Task<(bool ok, string code, string detail)> TransferAsync(string licenseKeyInput, CancellationToken ct)
    {
        var (_, _, _, licenseIdFromApi) = await _keygen.ValidateAsync(licenseKeyInput, "transfer-check", ct);
        
        if (string.IsNullOrEmpty(licenseIdFromApi))
        {
            return (false, "INVALID_KEY", "Cannot find license ID for transfer.");
        }

        var (transferCount, maxTransfers) = await _keygen.GetTransferMetadataAsync(licenseKeyInput, licenseIdFromApi, ct);
        
        // Limit is inclusive of the count: 5 of 5 transfers used is refused before any machine is
        // touched.
        if (transferCount >= maxTransfers)
        {
            return (false, "TRANSFER_LIMIT_REACHED", $"Transfer limit reached ({transferCount}/{maxTransfers}). Contact support for assistance.");
        }

        var machines = await _keygen.ListMachinesAsync(licenseKeyInput, licenseIdFromApi, ct);
        // Deactivation errors are swallowed, so activation still runs and can then fail with
        // MACHINE_LIMIT if machines remain.
        foreach (var (machineId, _) in machines)
        {
            try
            {
                await _keygen.DeactivateMachineAsync(licenseKeyInput, machineId, ct);
            }
            catch { }
        }

        // Passes the API license ID as the explicit ID; the conflict flag from activation is not
        // passed on.
        var (ok, code, detail, _) = await RegisterOrActivateAsync(_account, licenseKeyInput, licenseIdFromApi, ct);
        string? transferError = null;
        if (ok)
        {
            try
            {
                // The server count is raised first. The local count is set from the value read
                // before the transfer plus one, so 2 becomes 3 without a second read.
                await _keygen.IncrementTransferCountAsync(licenseKeyInput, licenseIdFromApi, ct);
                var saved = _store.Load();
                if (saved != null)
                {
                    saved.TransferCount = transferCount + 1;
                    saved.MaxTransfers = maxTransfers;
                    _store.Save(saved);
                }
            }
            catch (Exception ex)
            {
                transferError = ex.Message;
            }
        }
        // The transfer itself succeeded, so ok stays true; a separate code reports that counting
        // failed.
        if (ok && transferError != null)
        {
            return (true, "TRANSFER_COUNT_UPDATE_FAILED", "License transferred successfully, but transfer count could not be updated: " + transferError);
        }
        return (ok, code, detail);
    }

    /// <summary>
    /// Asks the server on every call and saves nothing; without a stored key it reports a non-trial
    /// license with no expiry or cap.
    /// </summary>
    public async Task<(bool isTrial, DateTime? expiry, int? maxUses)> GetLicenseInfoAsync(CancellationToken ct)
    {
        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrEmpty(cfg.LicenseKeyProtected))
        {
            return (false, null, null);
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        var details = await _keygen.GetLicenseDetailsAsync(licenseKey, cfg.LicenseId, ct);

        var isTrial = details.ExpiryDate.HasValue && details.MaxUses.HasValue;
        return (isTrial, details.ExpiryDate, details.MaxUses);
    }

    /// <summary>
    /// Without a stored key it returns 0 and 5, the same defaults as LicenseConfig. Otherwise the
    /// server's counts are also saved locally.
    /// </summary>
    public async Task<(int uses, int maxTransfers)> GetTransferInfoAsync(CancellationToken ct)
    {
        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrEmpty(cfg.LicenseKeyProtected))
        {
            return (0, 5);
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        var (uses, maxTransfers) = await _keygen.GetTransferMetadataAsync(licenseKey, cfg.LicenseId, ct);
        cfg.TransferCount = uses;
        cfg.MaxTransfers = maxTransfers;
        _store.Save(cfg);
        return (uses, maxTransfers);
    }

    /// <summary>
    /// Server values replace the local trial flag and counters. A non-trial result resets limit and
    /// used to 0 but leaves LastEntitlementSyncUtc as it was.
    /// </summary>
    public async Task SyncMaxUsesAsync(CancellationToken ct)
    {
        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.LicenseKeyProtected))
        {
            return;
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        var details = await _keygen.GetLicenseDetailsAsync(licenseKey, cfg.LicenseId, ct);
        
        // Update trial info if license supports uses (trial licenses have maxUses, paid licenses don't)
        if (details.ExpiryDate.HasValue && details.MaxUses.HasValue)
        {
            cfg.IsTrialLicense = true;
            cfg.StocktakeItemLimit = details.MaxUses.Value;
            cfg.StocktakeItemsUsed = details.Uses;
            cfg.LastEntitlementSyncUtc = DateTime.UtcNow;
        }
        else
        {
            cfg.IsTrialLicense = false;
            cfg.StocktakeItemLimit = 0;
            cfg.StocktakeItemsUsed = 0;
        }
        
        _store.Save(cfg);
    }

    /// <summary>
    /// Raises only the server's use count; the local StocktakeItemsUsed changes through
    /// TryConsumeStocktakeItems or when SyncMaxUsesAsync copies the server's Uses back.
    /// </summary>
    public async Task IncrementLicenseUsesAsync(int count, CancellationToken ct)
    {
        var cfg = _store.Load();
        if (cfg == null || string.IsNullOrWhiteSpace(cfg.LicenseKeyProtected))
        {
            return;
        }

        var licenseKey = LicenseStore.Unprotect(cfg.LicenseKeyProtected);
        await _keygen.IncrementUsesAsync(licenseKey, cfg.LicenseId, count, ct);
    }
}
