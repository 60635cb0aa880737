using Brimevan.Rm.MobileHub.Service.Licensing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Brimevan.Rm.MobileHub.Service.Filters;

/// <summary>
/// Blocks stock, picture and stocktake writes on a read-only licence; for a trial with an item
/// limit it requires an online check and charges stocktake items.
/// </summary>
public class LicenseEnforcementFilter : IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // A new manager is built on every request, so licence status and config are read fresh
        // each time.
        var rootPath = LicenseManager.GetDefaultRootPath();

        var licenseManager = new LicenseManager(
            rootPath,
            "leocigaco-me",
            null);

        var status = licenseManager.GetLicenseStatus();

        // Get request info to determine if this endpoint writes to the database
        var endpoint = context.HttpContext.Request.Path.Value?.ToLowerInvariant() ?? "";
        var method = context.HttpContext.Request.Method.ToUpperInvariant();

        // Only the three write routes below are blocked; everything else, licence routes included,
        // still runs.
        if (status.IsReadOnly)
        {
            // Check if this endpoint writes to the database
            bool isDatabaseWriteEndpoint = false;

            // Stock update endpoints (POST /api/stock/update)
            if (endpoint.Contains("/stock/update") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }
            // Picture upload endpoints (POST /api/pictures/*)
            else if (endpoint.Contains("/pictures/") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }
            // Stocktake commit endpoint (POST /api/stocktake/commit)
            else if (endpoint.Contains("/stocktake/commit") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }

            if (isDatabaseWriteEndpoint)
            {
                context.Result = new ObjectResult(new
                {
                    error = "License expired or invalid. Database write operations are not allowed.",
                    licenseCode = status.Code,
                    detail = status.Detail,
                    state = status.State.ToString()
                })
                {
                    StatusCode = 403
                };
                return;
            }

            // Allow all other endpoints (read operations and license endpoints)
            await next();
            return;
        }

        // License is valid, proceed with normal execution
        // For trial licenses, database write operations require an online check
        var config = licenseManager.LoadConfig();
        // A trial with a limit of zero or less skips the online check entirely.
        if (config?.IsTrialLicense == true && config.StocktakeItemLimit > 0)
        {
            // Check if this is a database write endpoint for trial
            bool isDatabaseWriteEndpoint = false;

            // Stock update endpoints (POST /api/stock/update)
            if (endpoint.Contains("/stock/update") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }
            // Picture upload endpoints (POST /api/pictures/*)
            else if (endpoint.Contains("/pictures/") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }
            // Stocktake commit endpoint (POST /api/stocktake/commit)
            else if (endpoint.Contains("/stocktake/commit") && method == "POST")
            {
                isDatabaseWriteEndpoint = true;
            }
            if (isDatabaseWriteEndpoint)
            {
                // For trial, require online connection for database writes
                var (isValid, errorCode, errorMsg) = await licenseManager.ValidateInstalledAsync(context.HttpContext.RequestAborted);
                if (!isValid)
                {
                    context.Result = new ObjectResult(new
                    {
                        error = "Trial license requires online connection for database write operations. Please connect to the internet.",
                        licenseCode = "TRIAL_ONLINE_REQUIRED",
                        detail = errorCode,
                        state = errorMsg
                    })
                    {
                        StatusCode = 403
                    };
                    return;
                }

                // Sync maximum uses from license server to get current remaining count
                // This is needed before checking/consuming trial uses
                if (endpoint.Contains("/stocktake/commit") && method == "POST")
                {
                    await licenseManager.SyncMaxUsesAsync(context.HttpContext.RequestAborted);
                    // Reloaded because syncing may change the limit and used counts reported
                    // below.
                    config = licenseManager.LoadConfig(); // Reload updated config
                    if (config == null)
                    {
                        context.Result = new ObjectResult(new
                        {
                            error = "License configuration not found.",
                            licenseCode = "CONFIG_ERROR"
                        })
                        {
                            StatusCode = 500
                        };
                        return;
                    }

                    // Extract item count from request for stocktake commit endpoint
                    var itemCount = GetStocktakeItemCountFromRequest(context);

                    // Check and consume trial uses
                    if (!licenseManager.TryConsumeStocktakeItems(itemCount))
                    {
                        // The numbers come from the config loaded before consumption was tried.
                        context.Result = new ObjectResult(new
                        {
                            error =
                                $"Trial license limit reached. You've used {config.StocktakeItemsUsed} of {config.StocktakeItemLimit} allowed stocktake items.",
                            licenseCode = "TRIAL_LIMIT_REACHED",
                            used = config.StocktakeItemsUsed,
                            limit = config.StocktakeItemLimit,
                            remaining = config.StocktakeItemsRemaining
                        })
                        {
                            StatusCode = 403
                        };
                        return;
                    }
                }
            }
        }

        await next();
    }

    /// <summary>
    /// Counts items through reflection on an argument named "request": its Data property, then its
    /// Count, then the argument itself; falls back to 1.
    /// </summary>
    private int GetStocktakeItemCountFromRequest(ActionExecutingContext context)
    {
        // Try to get the Request property from action arguments
        if (context.ActionArguments.TryGetValue("request", out var requestObj))
        {
            // Try to access the Data property
            var dataProp = requestObj?.GetType().GetProperty("Data");
            if (dataProp != null)
            {
                var dataValue = dataProp.GetValue(requestObj);
                // Lists of value types such as int are not IEnumerable<object> and fall through to
                // the Count property.
                if (dataValue is IEnumerable<object> enumerable)
                {
                    return enumerable.Count();
                }

                // If it's a list-like object, try Count property
                var countProp = dataValue?.GetType().GetProperty("Count");
                if (countProp != null && countProp.PropertyType == typeof(int))
                {
                    // A boxed int is never null, so the 1 applies only in theory.
                    return (int)(countProp.GetValue(dataValue) ?? 1);
                }
            }

            // If requestObj itself is a collection (direct list of items)
            if (requestObj is IEnumerable<object> enumerableReq)
            {
                return enumerableReq.Count();
            }
        }

        // Every unrecognised request shape is charged as one item.
        return 1; // Default fallback
    }
}
