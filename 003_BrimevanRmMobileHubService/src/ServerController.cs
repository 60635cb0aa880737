/*
 * Serves the mobile hub's HTTP API under the api route: device pairing and API-key checks,
 * diagnostics, and shopfront-scoped stock, stocktake, security, customer and transaction
 * endpoints. Most keyed shopfront actions run the same gate in order. They look up an enabled
 * device by the X-Api-Key header, refuse a device bound to a different shopfront, and check a
 * per-device rate limit in the matching service. Writes also check the licence and take a
 * per-shopfront semaphore. The work goes to singleton services or database helpers. The device's
 * shopfront, last-connected time and address are then written back with AppConfig.Instance.Save().
 * Two static dictionaries are shared by every request: tracked data tasks, and one write semaphore
 * per lower-cased shopfront ID.
 */
using Brimevan.Rm.MobileHub.Service.Filters;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;
using Brimevan.Rm.MobileHub.Service.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// With [ApiController], a request whose bound parameters fail model validation is answered with
/// 400 before the action body runs. The Route prefix puts every action below under /api, so "pair"
/// is served at /api/pair.
/// </summary>
[ApiController]
[Route("api")]
public class ServerController : ControllerBase
{
    /// <summary>
    /// Static because a new controller instance is created for each request; the dictionary must
    /// outlive them. Keys are the task IDs returned by ActivityMonitor.TaskStarted. ReceiveData
    /// adds entries, GetActiveTasks reads them, and RemoveTaskAfterDelayAsync drops each one five
    /// seconds after its request finishes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaskInfo> _activeTasks = new();
    
    // Global locks per shopfront to serialize write operations (stock update, stocktake commit, image upload)
    // This prevents one shopfront's writes from blocking other shopfronts
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _shopfrontWriteLocks = new();
    
    /// <summary>
    /// Returns the single semaphore that serializes writes for one shopfront. Each is created with
    /// an initial and maximum count of 1, so only one holder runs at a time. GetOrAdd may run the
    /// factory twice under a race, but only one instance is stored and returned to all callers, so
    /// every caller for a key waits on the same object.
    /// </summary>
    private static SemaphoreSlim GetShopfrontWriteLock(string shopfrontId)
    {
        // Lower-casing with the invariant culture makes IDs that differ only in case share one
        // lock; "SHOP1" and "shop1" both map to key "shop1". Other lookups in this class compare
        // shopfront IDs with ==, which is case-sensitive, so this lock is broader than those
        // matches.
        var key = shopfrontId.ToLowerInvariant();
        return _shopfrontWriteLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Completes pairing: the device sends the code shown on the server plus its name, and receives
    /// the API key that was stored when GeneratePairingCode created the pending entry. Order
    /// matters: the rate-limit check, then input checks, then the pending lookup, then activation
    /// and Save. The limiter is charged only on a wrong or expired code, and credited only on
    /// success.
    /// </summary>
    [HttpPost("pair")]
    [LogEndpoint(Name = "DevicePairing", SlowThresholdMs = 500, LogRequest = true, LogResponse = true)]
    public async Task<IActionResult> PairDevice([FromBody] PairRequest request)
    {
        // SECURITY: Per-IP rate limit on pairing-code attempts. An attacker who
        // guesses a valid pairing code mints an API key for an arbitrary device
        // name, so the limiter caps how many guesses a source address gets per
        // window. Legitimate single-user pairing never approaches the cap.
        var clientIp = GetClientIpAddress();
        // The "pair" scope keeps this budget separate from the "validate" and "paircode" scopes
        // used below, so exhausting one does not block the others for the same IP. The blocked
        // check runs before any activity task is started, so throttled requests never appear in
        // ActivityMonitor.
        if (AuthRateLimiter.IsBlocked("pair", clientIp, out var retryAfterSeconds))
        {
            // Retry-After carries the wait in whole seconds, as reported by the limiter, so a
            // client can back off without guessing.
            Response.Headers["Retry-After"] = retryAfterSeconds.ToString();
            return StatusCode(StatusCodes.Status429TooManyRequests, new PairResponse
            {
                Success = false,
                Message = "Too many pairing attempts. Please try again later."
            });
        }

        // The returned ID is used for every later ActivityMonitor call in this method. Each exit
        // path after this point reports the task as completed or failed, so the monitor never
        // keeps a running entry for a pairing request.
        var taskId = ActivityMonitor.TaskStarted("DevicePairing", $"Device: {request.DeviceName}");
        
        try
        {
            // Completes at once; it only satisfies the async signature, so the method body runs
            // synchronously up to its return.
            await Task.CompletedTask;

            // Missing code and missing name are rejected with 400 before any lookup. Neither path
            // records a limiter failure, so empty submissions do not use up the IP's guess budget.
            if (string.IsNullOrWhiteSpace(request.PairingCode))
            {
                Logger.LogWarning("Pairing failed: No pairing code provided");
                ActivityMonitor.TaskFailed(taskId, "No pairing code provided");
                return BadRequest(new PairResponse 
                { 
                    Success = false, 
                    Message = "Pairing code is required" 
                });
            }

            if (string.IsNullOrWhiteSpace(request.DeviceName))
            {
                Logger.LogWarning("Pairing failed: No device name provided");
                ActivityMonitor.TaskFailed(taskId, "No device name provided");
                return BadRequest(new PairResponse 
                { 
                    Success = false, 
                    Message = "Device name is required" 
                });
            }

            // AppConfig.Instance is the shared configuration object. The device entry found below
            // is mutated in place and then persisted by Save, so the change is visible to other
            // requests through the same instance.
            var config = AppConfig.Instance;

            // Find a pending (unpaired) device with this pairing code
            var pairedDevice = config.PairedDevices.FirstOrDefault(d => 
                d.PairingCode == request.PairingCode && !d.LastConnected.HasValue);

            // A pending entry is one whose PairingCode equals the submitted code exactly and whose
            // LastConnected is still null; GeneratePairingCode creates entries in exactly that
            // state. If two pending entries carried the same code, FirstOrDefault would take the
            // earlier one in list order.
            if (pairedDevice != null)
            {
                // CHECK: Verify pairing code hasn't expired
                if (pairedDevice.IsPairingCodeExpired)
                {
                    // An expired code is still counted as a failed guess. Repeatedly submitting an
                    // old code therefore drains the same budget as submitting a wrong one.
                    Logger.LogWarning($"Pairing failed: Code {request.PairingCode} has expired");
                    ActivityMonitor.TaskFailed(taskId, "Pairing code expired");
                    AuthRateLimiter.RecordFailure("pair", clientIp); // expired code = failed guess
                    return Unauthorized(new PairResponse
                    {
                        Success = false,
                        Message = "Pairing code has expired. Please generate a new code from the server application."
                    });
                }
                
                // Pair confirmed - update device with provided name and activate it
                pairedDevice.DeviceName = request.DeviceName;
                // A device that omits DeviceType is stored as "Mobile", the same value
                // GeneratePairingCode gives the pending entry.
                pairedDevice.DeviceType = request.DeviceType ?? "Mobile";
                // Setting LastConnected takes the entry out of the pending set matched above, so
                // the same code can no longer pair a second device, independent of
                // ClearPairingCode.
                pairedDevice.LastConnected = DateTime.Now;
                pairedDevice.IpAddress = GetClientIpAddress();
                // IsEnabled is what ValidateDeviceApiKey requires, so from here on the returned
                // API key is accepted by every keyed endpoint. Before this line the key existed
                // but was refused.
                pairedDevice.IsEnabled = true;
                
                // Clear the pairing code (one-time use)
                pairedDevice.ClearPairingCode();
                
                // Save runs before the key is returned. If it throws, the catch below answers 500
                // and no key is sent, although the in-memory entry has already been changed.
                config.Save();

                // Success - return API key to device
                Logger.Log($"Device paired successfully: {pairedDevice.DeviceName} (ID: {pairedDevice.Id})");
                // The success path closes the activity task before notifying the UI. This keeps
                // the monitor's record accurate even if the notification call is slow.
                ActivityMonitor.TaskCompleted(taskId, $"Paired: {pairedDevice.DeviceName}");
                // Only a confirmed pairing calls RecordSuccess; validation failures above and
                // exceptions below do not.
                AuthRateLimiter.RecordSuccess("pair", clientIp);

                // Lets the server's own window react to the completed pairing. The code was shown
                // there by GeneratePairingCode.
                UiNotifier.NotifyPairingCompleted();
                // ApiKey is the GUID string generated in GeneratePairingCode. The device must send
                // it in X-Api-Key on every later call, and CashDrawer tells the device which
                // drawer its entry is set to.
                return Ok(new PairResponse
                {
                    Success = true,
                    ApiKey = pairedDevice.ApiKey,
                    DeviceId = pairedDevice.Id,
                    CashDrawer = pairedDevice.CashDrawer,
                    Message = "Device paired successfully"
                });
            }

            // No matching pending device found
            Logger.LogWarning($"Pairing failed: Invalid or expired pairing code: {request.PairingCode}");
            // Reached when no pending entry matches: a wrong code, or a code whose entry has
            // already connected once.
            ActivityMonitor.TaskFailed(taskId, "Invalid pairing code");
            // Each unmatched code counts against the IP's pairing budget, the same as an expired
            // one.
            AuthRateLimiter.RecordFailure("pair", clientIp);
            
            // Unauthorized here is the private helper below, which wraps the body in a 401
            // ObjectResult.
            return Unauthorized(new PairResponse
            {
                Success = false,
                Message = "Invalid or expired pairing code. Please generate a new code from the server application."
            });
        }
        catch (Exception ex)
        {
            // Exceptions are logged and reported to the monitor but not charged to the rate
            // limiter, so server-side failures do not lock out a client.
            Logger.LogError(ex, "Error during device pairing");
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            // The client gets a generic message; the exception text goes only to the log and the
            // activity monitor.
            return StatusCode(StatusCodes.Status500InternalServerError, new PairResponse
            {
                Success = false,
                Message = "An error occurred during pairing"
            });
        }
    }

    /// <summary>
    /// Lets a paired device confirm at launch that its stored key is still accepted. A match must
    /// be an enabled device, so pending or disabled entries fail. A valid call refreshes the
    /// device's last-connected time and address and persists them.
    /// </summary>
    [HttpPost("validate")]
    [LogEndpoint(Name = "ValidateApiKey", SlowThresholdMs = 100, LogRequest = false)]
    public async Task<IActionResult> ValidateApiKeyAsync([FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        // SECURITY: rate-limit per IP so API-key guessing cannot be brute-forced.
        // Successful validations never count against the budget, so a trusted
        // device that polls on launch always validates.
        var clientIp = GetClientIpAddress();
        // Checked before the key is examined, so a blocked IP is refused even if it now sends a
        // correct key.
        if (AuthRateLimiter.IsBlocked("validate", clientIp, out var retryAfterSeconds))
        {
            Response.Headers["Retry-After"] = retryAfterSeconds.ToString();
            return StatusCode(StatusCodes.Status429TooManyRequests, new { Success = false, Message = "Too many attempts. Please try again later." });
        }
        // A blank or missing key returns 401 without recording a limiter failure; only a non-blank
        // key that matches nothing is charged.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return Unauthorized(new { Success = false, Message = "API key is required" });
        }

        var config = AppConfig.Instance;
        // The key comparison is an exact, case-sensitive string match. Pending entries from
        // GeneratePairingCode are disabled and so never match, even though they already hold an
        // API key.
        var device = config.PairedDevices.FirstOrDefault(d => d.ApiKey == apiKey && d.IsEnabled);

        if (device == null)
        {
            Logger.LogWarning($"Invalid API key validation attempt");
            // Each non-blank wrong or disabled key adds one failure for this IP under the
            // "validate" scope.
            AuthRateLimiter.RecordFailure("validate", clientIp);
            return Unauthorized(new { Success = false, Message = "Invalid or disabled API key" });
        }

        // Recorded as a success so that, per the comment above, regular launches by a paired
        // device do not push it toward the limit.
        AuthRateLimiter.RecordSuccess("validate", clientIp);

        // The device entry is updated and Save is called on every successful validation, so each
        // launch writes the configuration.
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        config.Save();

        return Ok(new
        {
            Success = true,
            DeviceId = device.Id,
            DeviceName = device.DeviceName,
            CashDrawer = device.CashDrawer,
            Message = "API key is valid"
        });
    }

    /// <summary>
    /// Requires no API key. It reports the machine name, the app version, the current UTC time and
    /// how many devices are enabled.
    /// </summary>
    [HttpGet("info")]
    [LogEndpoint(Name = "ServerInfo", LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> GetServerInfo()
    {
        await Task.CompletedTask;

        // PairedDevicesCount counts only enabled entries, so pending pairings, which are disabled,
        // are left out.
        return Ok(new
        {
            ServerName = Environment.MachineName,
            Version = Constants.AppConstants.Version,
            ServerTime = DateTime.UtcNow,
            PairedDevicesCount = AppConfig.Instance.PairedDevices.Count(d => d.IsEnabled)
        });
    }

    /// <summary>
    /// Runs a tracked job for a device: validate the key, register a TaskInfo, run ProcessDataAsync
    /// on the thread pool, then refresh the device record. Progress goes to ActivityMonitor at 10,
    /// then 20 to 80 from the worker, then 100. The tracking entry is always stamped with an end
    /// time and scheduled for removal, whatever the outcome.
    /// </summary>
    [HttpPost("data")]
    [LogEndpoint(Name = "DataReceive", SlowThresholdMs = 2000)]
    public async Task<IActionResult> ReceiveData(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        [FromBody] ApiRequest request)
    {
        // Check API key first
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Rejected before a task is started, so invalid keys leave no trace in ActivityMonitor
            // or _activeTasks.
            return Unauthorized(new ApiResponse
            {
                Status = "Error",
                Data = "Invalid or missing API key"
            });
        }

        // The null-forgiving operator is sound because ValidateDeviceApiKey sets device whenever
        // it returns true.
        var taskId = ActivityMonitor.TaskStarted("DataReceive", $"Device: {device!.DeviceName}");
        // The chained assignment stores the new TaskInfo and keeps a local reference. Status and
        // EndTime are later changed on this same object, which is what GetActiveTasks reads.
        var taskInfo = _activeTasks[taskId] = new TaskInfo { TaskId = taskId, StartTime = DateTime.UtcNow, Status = "Running" };

        try
        {
            // Progress 10 marks the stage before the worker starts. ProcessDataAsync then reports
            // 20, 40, 60 and 80 under the same task ID.
            ActivityMonitor.TaskProgress(taskId, 10, "Validating request");

            // Run work on a background thread
            var result = await Task.Run(async () => await ProcessDataAsync(taskId, request));

            // Update device last connected time
            device!.LastConnected = DateTime.Now;
            // The address is taken from the live connection on each call, so a device that changed
            // network is recorded at its new address.
            device.IpAddress = GetClientIpAddress();
            // Saved only after the worker succeeds; if ProcessDataAsync throws, the device's
            // last-connected time is not updated.
            AppConfig.Instance.Save();

            // Progress 100 and completion are both reported so the monitor shows a finished bar as
            // well as the final state.
            ActivityMonitor.TaskProgress(taskId, 100, "Complete");
            ActivityMonitor.TaskCompleted(taskId, "Success");
            // The status string is read by GetActiveTasks; the only values this class assigns are
            // "Running", "Completed" and "Failed".
            taskInfo.Status = "Completed";

            return Ok(result);
        }
        catch (Exception ex)
        {
            // On failure the exception message is passed to the monitor and, below, returned to
            // the device as the Data field.
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            // Set before the finally block stamps EndTime, so GetActiveTasks never shows an end
            // time with a "Running" status for this request.
            taskInfo.Status = "Failed";
            return StatusCode(StatusCodes.Status500InternalServerError, new ApiResponse
            {
                Status = "Error",
                Data = ex.Message
            });
        }
        finally
        {
            // Set on both paths, so the Duration that GetActiveTasks reports stops growing once
            // the request ends.
            taskInfo.EndTime = DateTime.UtcNow;
            // Fire-and-forget: the discard lets the response return at once while the entry stays
            // visible for about five more seconds.
            _ = RemoveTaskAfterDelayAsync(taskId);
        }
    }

    /// <summary>
    /// Shared key check for every keyed endpoint. It returns false with device null for a blank key
    /// or no match. Otherwise it returns true with the first enabled device whose ApiKey equals the
    /// header exactly. Callers rely on that pairing of return value and out value when they use
    /// device!.
    /// </summary>
    private bool ValidateDeviceApiKey(string? apiKey, out PairedDeviceConfig? device)
    {
        device = null;
        
        if (string.IsNullOrWhiteSpace(apiKey))
            return false;

        // Matching is exact and case-sensitive, and disabled devices are skipped. Pending pairings
        // and devices switched off on the server are therefore both refused.
        device = AppConfig.Instance.PairedDevices.FirstOrDefault(d => 
            d.ApiKey == apiKey && d.IsEnabled);

        return device != null;
    }

    /// <summary>
    /// Returns the remote address of the TCP connection as text, or null when the connection has
    /// none. The same value keys the auth rate limiter and is stored on device records.
    /// </summary>
    private string? GetClientIpAddress()
    {
        return HttpContext.Connection.RemoteIpAddress?.ToString();
    }

    // ASP.NET Core 2.3's ControllerBase has only the parameterless Unauthorized().
    private ObjectResult Unauthorized(object value) => StatusCode(StatusCodes.Status401Unauthorized, value);

    /// <summary>
    /// Reports progress in timed stages and returns the request's Data echoed in a success
    /// response. The total delay is drawn from 1000 to 4999 ms, since the upper bound of Next is
    /// exclusive, and split into five equal waits. For example, 3000 gives 600 ms per wait, with
    /// progress 20, 40, 60 and 80 after the first four waits.
    /// </summary>
    private async Task<ApiResponse> ProcessDataAsync(string taskId, ApiRequest request)
    {
        // Random.Shared is a thread-safe shared instance, so concurrent requests can draw from it
        // without their own Random objects.
        var totalDelayMs = Random.Shared.Next(1000, 5000);

        // Simulate progress at different stages
        for (int progress = 20; progress <= 80; progress += 20)
        {
            // Integer division drops the remainder: 2999 / 5 is 599, so the five waits total 2995
            // ms rather than 2999.
            await Task.Delay(totalDelayMs / 5);
            // progress / 20 turns 20, 40, 60, 80 into step numbers 1 to 4.
            ActivityMonitor.TaskProgress(taskId, progress, $"Processing step {progress / 20}");
        }

        // The fifth wait comes after the last progress report, so the run ends with one more fifth
        // of the delay before the result is built.
        await Task.Delay(totalDelayMs / 5);

        // TaskId goes back in the result so the device can relate the response to the entry listed
        // by GetActiveTasks.
        return new ApiResponse
        {
            Status = "Success", 
            Data = new { TaskId = taskId, Result = $"Processed: {request.Data}" }
        };
    }

    /// <summary>
    /// Lists tracked data tasks without requiring an API key. Entries include running tasks and
    /// those finished within the last five seconds. Duration uses EndTime when set and the current
    /// UTC time otherwise, so a running task's duration grows on each call.
    /// </summary>
    [HttpGet("tasks")]
    [LogEndpoint(Name = "TaskStatus", SlowThresholdMs = 100, LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> GetActiveTasks()
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Select is lazy, so each entry's Duration is computed when the serializer enumerates the
        // result, not on this line.
        var tasks = _activeTasks.Values.Select(t => new
        {
            TaskId = t.TaskId,
            Token = t.Token,
            Status = t.Status,
            StartTime = t.StartTime,
            EndTime = t.EndTime,
            Duration = (t.EndTime ?? DateTime.UtcNow).Subtract(t.StartTime).TotalMilliseconds
        });

        // ActiveTasks and the Tasks list are read from the dictionary separately. If a task is
        // added or removed between the two reads, the count can differ from the number of listed
        // items.
        Logger.Log($"Task status requested - {_activeTasks.Count} active tasks");
        
        // Count includes finished entries that are still within their five-second removal delay,
        // not only running ones.
        return Ok(new 
        { 
            ActiveTasks = _activeTasks.Count,
            Tasks = tasks
        });
    }

    /// <summary>
    /// Returns per-endpoint statistics plus a summary from EndpointMetrics. LogTiming is off for
    /// this action, which keeps this endpoint from adding its own timing to the figures it reports.
    /// </summary>
    [HttpGet("metrics")]
    [LogEndpoint(Name = "Metrics", LogRequest = false, LogResponse = false, LogTiming = false)]
    public async Task<IActionResult> GetMetrics()
    {
        await Task.CompletedTask;
        
        // Stats and summary are fetched by two separate calls, so requests that finish between
        // them can make the two sets differ slightly.
        var stats = EndpointMetrics.GetAllStats();
        var summary = EndpointMetrics.GetSummary();

        // ErrorRatePercent is errors over total times 100; 3 errors in 40 requests give 7.5. The
        // zero check returns 0 instead of the NaN that 0.0 / 0 would produce for an endpoint with
        // no requests.
        var endpointStats = stats.Select(s => new
        {
            Endpoint = s.Endpoint,
            TotalRequests = s.TotalRequests,
            SuccessCount = s.SuccessCount,
            ErrorCount = s.ErrorCount,
            ErrorRatePercent = s.TotalRequests > 0 ? (double)s.ErrorCount / s.TotalRequests * 100 : 0,
            MinResponseTimeMs = s.MinResponseTimeMs,
            MaxResponseTimeMs = s.MaxResponseTimeMs,
            AverageResponseTimeMs = s.AverageResponseTimeMs,
            P95ResponseTimeMs = s.GetPercentile(95),
            LastRequestTime = s.LastRequestTime,
            LastError = s.LastError
        });

        // Summary and per-endpoint entries are returned together so a client gets one consistent
        // call instead of two.
        return Ok(new
        {
            Summary = summary,
            Endpoints = endpointStats
        });
    }

    /// <summary>
    /// The catch-all {*endpoint} lets the value contain slashes, so a nested path such as
    /// shopfronts/x/stock can be asked for in one segment.
    /// </summary>
    [HttpGet("metrics/{*endpoint}")]
    [LogEndpoint(Name = "EndpointMetrics", LogRequest = false)]
    public async Task<IActionResult> GetEndpointMetrics(string endpoint)
    {
        await Task.CompletedTask;
        
        // Only GET keys are built. A request for "info" looks up "GET /api/info", so statistics
        // for POST endpoints cannot be found through this action.
        var endpointKey = $"GET /api/{endpoint}";
        var stats = EndpointMetrics.GetStats(endpointKey);

        if (stats == null)
        {
            // A key with no recorded requests returns 404 with the endpoint echoed back in the
            // message.
            return NotFound(new { Message = $"No metrics found for endpoint: {endpoint}" });
        }

        // Three percentiles are taken from the same stats object. P50, P95 and P99 are all based
        // on whatever samples EndpointMetrics keeps for this key.
        return Ok(new
        {
            Endpoint = stats.Endpoint,
            TotalRequests = stats.TotalRequests,
            SuccessCount = stats.SuccessCount,
            ErrorCount = stats.ErrorCount,
            AverageResponseTimeMs = stats.AverageResponseTimeMs,
            P50ResponseTimeMs = stats.GetPercentile(50),
            P95ResponseTimeMs = stats.GetPercentile(95),
            P99ResponseTimeMs = stats.GetPercentile(99),
            LastError = stats.LastError,
            LastErrorTime = stats.LastErrorTime
        });
    }

    /// <summary>
    /// Clears every endpoint's statistics through EndpointMetrics.Reset. It takes no parameters and
    /// is logged, so the log shows when the figures restarted.
    /// </summary>
    [HttpPost("metrics/reset")]
    [LogEndpoint(Name = "ResetMetrics")]
    public async Task<IActionResult> ResetMetrics()
    {
        await Task.CompletedTask;
        
        // Reset runs before the log line, so the log entry records a reset that has already
        // happened.
        EndpointMetrics.Reset();
        Logger.Log("Endpoint metrics reset");
        
        return Ok(new { Message = "Metrics reset successfully" });
    }

    /// <summary>
    /// Reports open database connections from OleDbConnectionManager. Each entry gives the file
    /// name of the database, its active count, and whether the key is marked as current.
    /// </summary>
    [HttpGet("connections")]
    [LogEndpoint(Name = "ConnectionStatus", LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> GetConnectionStatus()
    {
        await Task.CompletedTask;
        
        // Status and total are read in two calls, so the total may not equal the sum of the listed
        // counts if connections open or close between them.
        var connections = OleDbConnectionManager.GetConnectionStatus();
        var totalActive = OleDbConnectionManager.GetTotalActiveConnectionCount();

        // Each key is read as a path followed by "|" and a marker. For example, a key ending
        // "shop.mdb|active" yields DatabaseName "shop.mdb" and IsCurrent true. A key with no "|"
        // gives its whole value to Path.GetFileName.
        return Ok(new
        {
            TotalActiveConnections = totalActive,
            OpenConnections = connections.Select(kvp => new
            {
                DatabaseName = Path.GetFileName(kvp.Key.Split('|')[0]),
                ActiveCount = kvp.Value,
                IsCurrent = kvp.Key.EndsWith("|active")
            })
        });
    }

    /// <summary>
    /// Resets the OleDb connection pools for any enabled device. The key is checked only for
    /// validity; which device called is discarded.
    /// </summary>
    [HttpPost("connections/reset")]
    [LogEndpoint(Name = "ResetConnections")]
    public async Task<IActionResult> ResetConnections([FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        if (!ValidateDeviceApiKey(apiKey, out _))
        {
            return Unauthorized(new { Success = false, Message = "Invalid or missing API key" });
        }

        // Read before Reset so the response and log can report how many connections were active
        // when the reset began.
        var previousCount = OleDbConnectionManager.GetTotalActiveConnectionCount();
        Logger.Log($"Resetting database connections (active: {previousCount})...");
        
        // Reset runs without taking any shopfront write lock, so it is not serialized against the
        // write endpoints in this class.
        OleDbConnectionManager.Reset();
        
        Logger.Log("Database connection pools reset complete");
        
        return Ok(new 
        { 
            Message = "Connection pools reset successfully",
            PreviousActiveConnections = previousCount
        });
    }

    /// <summary>
    /// Waits five seconds, then removes the task entry. TryRemove returns false without error if
    /// the entry is already gone, so a repeated or late removal is harmless.
    /// </summary>
    private static async Task RemoveTaskAfterDelayAsync(string taskId)
    {
        await Task.Delay(5000);
        _activeTasks.TryRemove(taskId, out _);
    }

    /// <summary>
    /// Creates a pending device entry with a fresh six-digit code, a new API key and an expiry,
    /// then shows the code on the server UI. The response carries only the expiry, not the code or
    /// the key. Completing the pair therefore needs someone who can see the server screen to pass
    /// the code on for POST /api/pair.
    /// </summary>
    [HttpGet("paircode")]
    [LogEndpoint(Name = "GeneratePairCode", SlowThresholdMs = 200, LogRequest = false)]
    public async Task<IActionResult> GeneratePairingCode()
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        // SECURITY: per-IP rate limit on pairing-code generation. Every request
        // counts regardless of outcome so a host minting codes in a loop is
        // throttled.
        var clientIp = GetClientIpAddress();
        // The "paircode" scope is separate from "pair", so generating codes and guessing codes are
        // throttled independently for the same IP.
        if (AuthRateLimiter.IsBlocked("paircode", clientIp, out var retryAfterSeconds))
        {
            Response.Headers["Retry-After"] = retryAfterSeconds.ToString();
            return StatusCode(StatusCodes.Status429TooManyRequests, new { Success = false, Message = "Too many pairing code requests. Please try again later." });
        }
        // Charged before the try block, so a request that later fails with 500 still counts
        // against the IP's generation budget.
        AuthRateLimiter.RecordFailure("paircode", clientIp);

        // The generated code is later put in this task's completion text, so it also appears in
        // ActivityMonitor.
        var taskId = ActivityMonitor.TaskStarted("GeneratePairCode", $"Mobile requested pairing code");
        
        try
        {
            
            // Generate 6-digit pairing code
            var pairingCode = GenerateRandomCode(6);
            
            // Create temporary device with code and expiry
            var apiKey = Guid.NewGuid().ToString();
            // Built in the exact state PairDevice searches for: a code set, LastConnected null and
            // IsEnabled false. The key is a Guid string in the default 36-character hyphenated
            // form, and the Id is a separate new Guid.
            var tempDevice = new PairedDeviceConfig
            {
                Id = Guid.NewGuid().ToString(),
                DeviceName = "Pending...",
                DeviceType = "Mobile",
                PairingCode = pairingCode,
                ApiKey = apiKey,
                IsEnabled = false, // Disabled until pairing is confirmed
                DatePaired = DateTime.Now,
                LastConnected = null,
                IpAddress = GetClientIpAddress()
            };
            
            // Set expiry
            tempDevice.SetPairingCodeExpiry();
            
            // Store temporarily
            var config = AppConfig.Instance;
            // The pending entry is added to the shared device list. It is in the configuration
            // from this point, but disabled, so its key fails ValidateDeviceApiKey until
            // PairDevice enables it.
            config.PairedDevices.Add(tempDevice);
            // Persisted before the code is shown, so a server restart after this point still keeps
            // the pending entry.
            config.Save();

            // Show code as a prominent Windows notification for the operator
            UiNotifier.NotifyPairingCode(pairingCode);

            // PairingCodeExpiresAt is set by SetPairingCodeExpiry above, which the ! relies on.
            // The int cast truncates, so 299.8 seconds left is reported as 299. Both sides use
            // local DateTime.Now.
            var expiresIn = (int)(tempDevice.PairingCodeExpiresAt!.Value - DateTime.Now).TotalSeconds;

            // The log records the requester's IP and the expiry time of day, formatted as
            // HH:mm:ss.
            Logger.Log($"Pairing code generated for IP: {tempDevice.IpAddress}, expires at {tempDevice.PairingCodeExpiresAt:HH:mm:ss}");
            // The activity description includes the code itself, so it is visible in the activity
            // monitor as well as the UI notification.
            ActivityMonitor.TaskCompleted(taskId, $"Code: {pairingCode}");
            
            // The code is shown only in the window, so pairing needs the operator to pass it on.
            return Ok(new
            {
                Success = true,
                ExpiresIn = expiresIn,
                ExpiresAt = tempDevice.PairingCodeExpiresAt,
                Message = $"Enter the code shown on the server with POST /api/pair to complete pairing"
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error generating pairing code");
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            // Generic message for the client; the exception is logged and reported to the monitor.
            return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = "Failed to generate pairing code" });
        }
    }

    /// <summary>
    /// Builds a code of the given length from an eight-symbol digit set, picking each position
    /// independently with RandomNumberGenerator.GetInt32. Each index 0 to 7 is equally likely. Six
    /// positions give 8^6 = 262,144 possible codes, and repeated digits are allowed.
    /// </summary>
    private static string GenerateRandomCode(int length)
    {
        // Cryptographically random so codes cannot be predicted
        const string charset = "23456789";
        // GetInt32(charset.Length) returns a uniform index from 0 to 7, and Enumerable.Range
        // supplies one draw per position.
        return new string(Enumerable.Range(0, length).Select(_ => charset[System.Security.Cryptography.RandomNumberGenerator.GetInt32(charset.Length)]).ToArray());
    }

    /// <summary>
    /// Lists the shopfronts this device may use: enabled ones only, narrowed to one if the device
    /// is bound to a shopfront. Each entry carries flags for the bound shopfront and the currently
    /// connected one. The call refreshes the device's last-connected time and address, but not its
    /// ShopfrontId.
    /// </summary>
    [HttpGet("shopfronts")]
    [LogEndpoint(Name = "GetShopfronts", SlowThresholdMs = 100)]
    public async Task<IActionResult> GetShopfronts([FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Refused before a task is started, so unknown keys do not appear in ActivityMonitor.
            return Unauthorized(new { Success = false, Message = "Invalid or missing API key" });
        }

        // device! is safe here because ValidateDeviceApiKey returned true.
        var taskId = ActivityMonitor.TaskStarted("GetShopfronts", $"Device: {device!.DeviceName}");

        try
        {
            var config = AppConfig.Instance;
            // The Where is lazy, and the optional filter below composes onto it. The configuration
            // list is enumerated only once, by ToList.
            var shopfronts = config.Shopfronts.Where(s => s.IsEnabled);

            // If device is restricted to specific shopfront, only return that one
            if (!string.IsNullOrEmpty(device.AllowedShopfrontId))
            {
                // A bound device whose shopfront is disabled or absent gets an empty list and
                // count 0, not an error.
                shopfronts = shopfronts.Where(s => s.Id == device.AllowedShopfrontId);
            }

            // ToList materializes once so Count in the log and in the response describe the same
            // items.
            var shopfrontList = shopfronts.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                isEnabled = s.IsEnabled,
                dateAdded = s.DateAdded,
                isAllowedFromReg = s.Id == device.AllowedShopfrontId,
                isCurrentShopfront = s.Id == device.ShopfrontId
            }).ToList();

            // Update device's last connected time
            device.LastConnected = DateTime.Now;
            // Unlike the shopfront-scoped actions, this one leaves device.ShopfrontId unchanged,
            // so listing shopfronts does not alter which one the device is recorded as connected
            // to.
            device.IpAddress = GetClientIpAddress();
            // Every listing triggers a configuration Save.
            AppConfig.Instance.Save();

            // The log uses "All" when the device is unbound and "None" when it has not connected
            // to a shopfront.
            Logger.Log($"Shopfronts requested by {device.DeviceName}: {shopfrontList.Count} found (Allowed: {device.AllowedShopfrontId ?? "All"}, Connected: {device.ShopfrontId ?? "None"})");
            ActivityMonitor.TaskCompleted(taskId, $"Returned {shopfrontList.Count} shopfronts");

            // allowedShopfrontId and connectedShopfrontId are returned alongside the list so the
            // device can preselect without reading the per-item flags.
            return Ok(new
            {
                success = true,
                count = shopfrontList.Count,
                allowedShopfrontId = device.AllowedShopfrontId,
                connectedShopfrontId = device.ShopfrontId,
                shopfronts = shopfrontList
            });
        }
        catch (Exception ex)
        {
            // Any failure while filtering or saving ends up here as a 500 with a generic message.
            Logger.LogError(ex, "Error getting shopfronts");
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = "Failed to get shopfronts" });
        }
    }

    /// <summary>
    /// Records that a device is working with a shopfront and returns that shopfront's settings read
    /// from its database. The steps run in order: key, binding restriction, existence and enabled
    /// check, settings read, then ShopfrontId and last-connected are updated and saved.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/connect")]
    [LogEndpoint(Name = "ConnectShopfront", SlowThresholdMs = 500)]
    public async Task<IActionResult> ConnectToShopfront(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new { Success = false, Message = "Invalid or missing API key" });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            // The binding check runs before the activity task starts, so forbidden attempts are
            // not recorded in ActivityMonitor.
            return StatusCode(StatusCodes.Status403Forbidden, new { Success = false, Message = "Device does not have access to this shopfront" });
        }

        var taskId = ActivityMonitor.TaskStarted("ConnectShopfront", $"Device: {device!.DeviceName}, Shopfront: {shopfrontId}");

        try
        {
            // Verify shopfront exists
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId && s.IsEnabled);
            
            // The shopfront lookup compares IDs with ==, so it is case-sensitive, although the
            // write lock key is lower-cased. A disabled shopfront is reported the same way as a
            // missing one.
            if (shopfront == null)
            {
                ActivityMonitor.TaskFailed(taskId, "Shopfront not found");
                return NotFound(new { Success = false, Message = "Shopfront not found or disabled" });
            }

            // Read the shopfront's configuration from its database
            var dbConfig = StockDbHelper.GetShopfrontConfigAsync(shopfrontId, cancellationToken);

            // Update device's shopfront ID
            device.ShopfrontId = shopfrontId;
            // ShopfrontId is set just above, after the settings read. If reading the shopfront
            // database throws, the device is not recorded as connected.
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            // Save persists the new ShopfrontId so later calls and the server UI see which
            // shopfront the device chose.
            AppConfig.Instance.Save();

            Logger.Log($"Device {device.DeviceName} connected to shopfront: {shopfront.Name}");
            ActivityMonitor.TaskCompleted(taskId, $"Connected to {shopfront.Name}");

            // Identity fields come from the configuration entry; version, salesCustom, reminder,
            // taxCodes and the autoCharge fields come from the database read above.
            return Ok(new 
            { 
                Success = true,
                ShopfrontId = shopfront.Id,
                ShopfrontName = shopfront.Name,
                Message = $"Connected to {shopfront.Name}",
                version = dbConfig.Version,
                salesCustom = dbConfig.SalesCustom,
                reminder = dbConfig.Reminder,
                taxCodes = dbConfig.TaxCodes,
                autoChargeSale           = dbConfig.AutoChargeSale,
                autoChargeSaleStock      = dbConfig.AutoChargeSaleStock,
                autoChargeSalePercent    = dbConfig.AutoChargeSalePercent
            });
        }
        catch (Exception ex)
        {
            // Errors from the database read or from Save both end here as 500; the task is marked
            // failed with the exception message.
            Logger.LogError(ex, "Error connecting to shopfront");
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            return StatusCode(StatusCodes.Status500InternalServerError, new { Success = false, Message = "Failed to connect to shopfront" });
        }
    }

    /// <summary>
    /// Requires no API key. It returns a fixed service name with machine name, version, configured
    /// port and UTC time, and reads only the configuration.
    /// </summary>
    [HttpGet("discover")]
    [LogEndpoint(Name = "Discovery", SlowThresholdMs = 50, LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> Discover()
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        var config = AppConfig.Instance;
        return Ok(new
        {
            success = true,
            service = "Brimevan.Rm.MobileHub",
            serverName = Environment.MachineName,
            version = Constants.AppConstants.Version,
            port = config.Port,
            timestamp = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Looks up stock for a shopfront through StockService. The gate runs key, binding, then rate
    /// limit; stock reads take no write lock. The current scheme and host are passed along as a
    /// base URL for the service to build links on this server. Known exception types map to 503,
    /// 404 and 499, and anything else maps to 500.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stock")]
    [LogEndpoint(Name = "StockLookup", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> GetStock(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StockLookupRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Failure responses reuse StockLookupResponse so the device parses one shape for both
            // success and error.
            return Unauthorized(new StockLookupResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockLookupResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            // The service's limiter is keyed by device ID, not IP. No Retry-After header is sent
            // here, unlike on the auth endpoints.
            return StatusCode(StatusCodes.Status429TooManyRequests, new StockLookupResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // Scheme and Host come from the incoming request, so the base URL matches the address
            // the device used to reach the server.
            var baseUrl = $"{Request.Scheme}://{Request.Host}";
            // The returned object is used directly; its Success flag is checked below.
            var result = StockService.Instance.GetStockAsync(shopfrontId, device.Id, request, baseUrl, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            // The device record is updated before Success is checked, so even an unsuccessful
            // lookup records the device as connected to this shopfront.
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                // An unsuccessful lookup result is returned as 404 with the service's own message
                // in the body.
                return NotFound(result);
            }

            return Ok(result);
        }
        catch (DatabaseBusyException busyEx)
        {
            // DatabaseBusyException becomes 503, which tells the device to retry rather than treat
            // the request as failed data. It is logged as a warning, not an error.
            Logger.LogWarning($"Database busy during stock lookup: {busyEx.Message}");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StockLookupResponse 
            { 
                Success = false, 
                Message = "Server is busy processing another request. Please try again shortly." 
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            // A missing shopfront database file surfaces as FileNotFoundException and is reported
            // as 404.
            Logger.LogError(ex, "Database not found for stock lookup");
            return NotFound(new StockLookupResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            // 499 is outside the standard status set; this class uses it wherever a request's
            // token is cancelled. It is caught before the general handler, which would otherwise
            // report 500.
            return StatusCode(499, new StockLookupResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            // All other exceptions become 500 with a generic message, and the details are kept in
            // the log.
            Logger.LogError(ex, "Error during stock lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockLookupResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching stock data" 
            });
        }
    }

    /// <summary>
    /// Returns the activity rows for one stock item. The request must name a stock ID greater than
    /// 0, checked before any database access. The result is wrapped with the shopfront and stock
    /// ID. Exception handling matches GetStock.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stock/activity")]
    [LogEndpoint(Name = "StockActivity", SlowThresholdMs = 3000, LogRequest = true)]
    public async Task<IActionResult> GetStockActivity(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StockActivityRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StockActivityResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockActivityResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Validate request
        if (request.StockId <= 0)
        {
            // A StockId of 0 or below is rejected with 400 without opening the database; 0 is also
            // the value an omitted numeric field takes.
            return BadRequest(new StockActivityResponse 
            { 
                Success = false, 
                Message = "Invalid stock_id. Must be greater than 0." 
            });
        }

        try
        {
            // StockDbHelper reads the shopfront's database directly, without going through
            // StockService, so no service rate limit applies to this endpoint.
            var activities = StockDbHelper.GetStockActivity(shopfrontId, request.StockId, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // The response repeats shopfrontId and StockId so the device can match it to the
            // request.
            return Ok(new StockActivityResponse 
            { 
                Success = true, 
                ShopfrontId = shopfrontId,
                StockId = request.StockId,
                Activities = activities
            });
        }
        catch (DatabaseBusyException busyEx)
        {
            Logger.LogWarning($"Database busy during stock activity lookup: {busyEx.Message}");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StockActivityResponse 
            { 
                Success = false, 
                Message = "Server is busy processing another request. Please try again shortly." 
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for stock activity lookup");
            return NotFound(new StockActivityResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StockActivityResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during stock activity lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockActivityResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching stock activity data" 
            });
        }
    }

    /// <summary>
    /// Returns the last sold price for one stock item. The :int route constraint means a
    /// non-numeric stockId does not match this route at all. An ID of 0 or below matches the route
    /// and is rejected with 400 before the database is touched.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/stock/{stockId:int}/lastsoldprice")]
    [LogEndpoint(Name = "LastSoldPrice", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetLastSoldPrice(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        int stockId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new LastSoldPriceResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new LastSoldPriceResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // Validate request
        if (stockId <= 0)
        {
            // Reached for 0 or negative IDs, which the int route constraint accepts.
            return BadRequest(new LastSoldPriceResponse
            {
                Success = false,
                Message = "Invalid stock_id. Must be greater than 0."
            });
        }

        try
        {
            // Read directly from the shopfront database with the request's cancellation token.
            var lastSoldPrice = StockDbHelper.GetLastSoldPrice(shopfrontId, stockId, cancellationToken);

            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // The price is returned as the helper provides it, with no rounding here.
            return Ok(new LastSoldPriceResponse
            {
                Success = true,
                StockId = stockId,
                LastSoldPrice = lastSoldPrice
            });
        }
        catch (DatabaseBusyException busyEx)
        {
            Logger.LogWarning($"Database busy during last sold price lookup: {busyEx.Message}");
            // Error responses in this action still carry StockId, unlike the stock activity
            // errors, so the device can tell which item failed.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new LastSoldPriceResponse
            {
                Success = false,
                StockId = stockId,
                Message = "Server is busy processing another request. Please try again shortly."
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for last sold price lookup");
            return NotFound(new LastSoldPriceResponse
            {
                Success = false,
                StockId = stockId,
                Message = "Shopfront database not found"
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new LastSoldPriceResponse
            {
                Success = false,
                StockId = stockId,
                Message = "Request cancelled"
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error during last sold price lookup for stock {stockId}");
            return StatusCode(StatusCodes.Status500InternalServerError, new LastSoldPriceResponse
            {
                Success = false,
                StockId = stockId,
                Message = "An error occurred while fetching the last sold price"
            });
        }
    }

    /// <summary>
    /// Returns sync metadata for the shopfront's stock. The device can use it to decide which
    /// ranges to fetch with the stock IDs endpoint. No write lock or rate limit applies. Failures
    /// map the same way as the other stock reads.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/stock/metadata")]
    [LogEndpoint(Name = "StockSyncMetadata", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetStockSyncMetadata(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        try
        {
            // The helper is called with the cancellation token, so an aborted request ends in the
            // 499 branch below.
            var metadata = StockDbHelper.GetStockSyncMetadata(shopfrontId, cancellationToken);
            
            // Update device last connected time
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // Metadata is passed through unchanged inside the response wrapper.
            return Ok(new StockSyncMetadataResponse 
            { 
                Success = true,
                ShopfrontId = shopfrontId,
                Metadata = metadata
            });
        }
        catch (DatabaseBusyException busyEx)
        {
            Logger.LogWarning($"Database busy during stock metadata: {busyEx.Message}");
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Server is busy processing another request. Please try again shortly." 
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for stock metadata");
            return NotFound(new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during stock metadata lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockSyncMetadataResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching stock metadata" 
            });
        }
    }

    /// <summary>
    /// Returns the stock IDs that exist between two bounds. The bounds must be in order and no more
    /// than 50000 apart. The helper's list and its count are returned with the bounds echoed. There
    /// is no separate DatabaseBusyException branch, so that exception falls through to the general
    /// handler.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stock/ids")]
    [LogEndpoint(Name = "StockIdsRange", SlowThresholdMs = 3000, LogRequest = true)]
    public async Task<IActionResult> GetStockIdsInRange(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StockIdsRangeRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Validate request
        if (request.FromStockId > request.ToStockId)
        {
            // Reversed bounds are refused with 400; equal bounds pass and ask for at most one ID.
            return BadRequest(new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "from_stock_id must be less than or equal to to_stock_id" 
            });
        }

        // Limit range size to prevent too large requests
        const int MaxIdsLimit = 50000;
        // The size is the difference between the bounds, not the count of IDs. From 1 to 50001
        // gives 50000, which passes, and the range then spans 50001 possible IDs.
        var requestedSize = request.ToStockId - request.FromStockId;
        // Only a difference strictly greater than 50000 is refused; the message asks for smaller
        // chunks.
        if (requestedSize > MaxIdsLimit)
        {
            return BadRequest(new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = $"Range size exceeds maximum allowed ({MaxIdsLimit}). Use smaller chunks." 
            });
        }

        try
        {
            // The bounds are passed as given; whether they are inclusive is decided by the helper.
            var stockIds = StockDbHelper.GetStockIdsInRange(
                shopfrontId, 
                request.FromStockId, 
                request.ToStockId, 
                cancellationToken
            );

            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // Count is taken from the returned list, so it reflects IDs that exist, which can be
            // fewer than the range width.
            return Ok(new StockIdsRangeResponse 
            { 
                Success = true,
                ShopfrontId = shopfrontId,
                FromStockId = request.FromStockId,
                ToStockId = request.ToStockId,
                StockIds = stockIds,
                Count = stockIds.Count
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for stock IDs lookup");
            return NotFound(new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is caught before the general Exception handler so it maps to 499 rather
            // than 500.
            return StatusCode(499, new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during stock IDs lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockIdsRangeResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching stock IDs" 
            });
        }
    }

    /// <summary>
    /// Serves a stock thumbnail without an API key. Access is proved by the sig query value,
    /// checked by ImageUrlSigner against the shopfront and stock ID. A bad signature, a missing
    /// picture and an error all return the same bare 404, so responses do not reveal which case
    /// occurred.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/pictures/{stockId}/thumbnail")]
    [LogEndpoint(Name = "StockThumbnail", SlowThresholdMs = 500, LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> GetStockThumbnail(
        string shopfrontId,
        int stockId,
        [FromQuery] string? sig,
        CancellationToken cancellationToken)
    {
        // SECURITY: picture endpoints accept a per-shopfront signature in place
        // of the API key so cross-origin <img> tags can load (custom headers
        // can't be set on image requests) — AND require that signature at all
        if (!ImageUrlSigner.Verify(shopfrontId, stockId, sig))
            return NotFound();

        try
        {
            // The third argument true asks the service for the thumbnail variant; GetStockPicture
            // passes false for the full image.
            var (bytes, contentType, etag) = await StockService.Instance.GetStockPictureAsync(shopfrontId, stockId, true, cancellationToken);
            
            // A null byte array means no picture exists for this item, which is reported as 404.
            if (bytes == null)
                return NotFound();
            
            // The response may be cached by any cache for 3600 seconds, so a replaced image can
            // keep appearing for up to an hour.
            Response.Headers["Cache-Control"] = "public, max-age=3600";
            // The content type comes from the service, so the client receives whatever image
            // format is stored.
            return File(bytes, contentType);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error fetching thumbnail for stock {stockId}");
            // Errors are logged with the stock ID but returned as plain 404, matching the
            // missing-picture response.
            return NotFound();
        }
    }

    /// <summary>
    /// Full-size counterpart of GetStockThumbnail. It uses the same signature check, cache header
    /// and 404-for-everything handling, with the thumbnail flag set to false.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/pictures/{stockId}")]
    [LogEndpoint(Name = "StockPicture", SlowThresholdMs = 1000, LogRequest = false, LogResponse = false)]
    public async Task<IActionResult> GetStockPicture(
        string shopfrontId,
        int stockId,
        [FromQuery] string? sig,
        CancellationToken cancellationToken)
    {
        // SECURITY: see GetStockThumbnail — signed-URL auth for image tags
        if (!ImageUrlSigner.Verify(shopfrontId, stockId, sig))
            return NotFound();

        try
        {
            // false selects the full-size picture from the service.
            var (bytes, contentType, etag) = await StockService.Instance.GetStockPictureAsync(shopfrontId, stockId, false, cancellationToken);
            
            if (bytes == null)
                return NotFound();
            
            // Same one-hour public caching as the thumbnail.
            Response.Headers["Cache-Control"] = "public, max-age=3600";
            return File(bytes, contentType);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error fetching picture for stock {stockId}");
            // Like the thumbnail, failures are logged and hidden behind a bare 404.
            return NotFound();
        }
    }

    /// <summary>
    /// Applies a stock update request for a shopfront. After key, binding and rate-limit checks, it
    /// takes the shopfront's write semaphore for up to 30 seconds. It runs the update through
    /// StockService and releases the semaphore in finally. A failed result becomes 400 rather than
    /// 404, since the request itself was rejected.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stock/update")]
    [LogEndpoint(Name = "StockUpdate", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> UpdateStock(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StockUpdateRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // WaitAsync returns false when 30 seconds pass without the lock. If the token is cancelled
        // while waiting, it throws instead, and that happens outside the try below, so the 499
        // handler does not catch it.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        // A timeout becomes 503 and returns before the try, so finally never calls Release for a
        // lock that was not taken.
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        // The try starts only after a successful wait, so the finally below releases exactly once
        // per acquisition.
        try
        {
            // The update runs while this request holds the shopfront's only slot; other writes to
            // the same shopfront wait or time out.
            var result = StockService.Instance.UpdateStockAsync(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            // The configuration Save also happens inside the lock, so the lock is held until the
            // device record is written too.
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                // A failed update result is returned as 400 with the service's message.
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for stock update");
            return NotFound(new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StockUpdateResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during stock update");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockUpdateResponse 
            { 
                Success = false, 
                Message = "An error occurred while updating stock data" 
            });
        }
        finally
        {
            // Release in finally frees the slot even when the update throws, so one failed write
            // cannot block the shopfront for later requests.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Uploads a JPEG for a stock item from the raw request body. Requests are capped at 10 * 1024
    /// * 1024 = 10,485,760 bytes. After the usual checks it requires a suitable Content-Type, then
    /// takes the shopfront write lock. The body stream is passed to StockService along with a base
    /// URL for the result.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/pictures/{stockId}")]
    [LogEndpoint(Name = "StockImageUpload", SlowThresholdMs = 5000, LogRequest = false)]
    [RequestSizeLimit(10 * 1024 * 1024)]
    public async Task<IActionResult> UploadStockImage(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        int stockId,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Image upload uses the API key header, unlike the picture GET endpoints, which accept
            // a signature.
            return Unauthorized(new StockImageUploadResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StockImageUploadResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            // The rate limit is checked before the content type, so a throttled device is told to
            // wait even if its request is also malformed.
            return StatusCode(StatusCodes.Status429TooManyRequests, new StockImageUploadResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Validate content type
        if (Request.ContentType == null || 
            (!Request.ContentType.Contains("image/jpeg") && !Request.ContentType.Contains("application/octet-stream")))
        {
            // Reached when Content-Type is absent or contains neither "image/jpeg" nor
            // "application/octet-stream". The test is a case-sensitive substring match, so a value
            // with parameters after the media type still passes.
            return BadRequest(new StockImageUploadResponse 
            { 
                Success = false, 
                Message = "Invalid content type. Expected image/jpeg or application/octet-stream" 
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // Same 30-second bounded wait as the other writes; a cancelled wait throws outside the
        // try.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            // Busy responses here include StockId so the device knows which upload to retry.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StockImageUploadResponse 
            { 
                Success = false, 
                StockId = stockId,
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // Built from the incoming request so any URL the service returns points at the address
            // the device used.
            var baseUrl = $"{Request.Scheme}://{Request.Host}";
            // The body stream is read inside the lock, so a slow upload keeps the shopfront's
            // writes blocked until the stream is consumed.
            var result = await StockService.Instance.UploadStockImageAsync(shopfrontId, stockId, Request.Body, baseUrl, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            // Saved only after the service returns; an exception from the upload skips the device
            // update.
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Shopfront path not found for image upload");
            // Here FileNotFoundException is reported as the shopfront itself not being found,
            // rather than its database.
            return NotFound(new StockImageUploadResponse 
            { 
                Success = false, 
                StockId = stockId,
                Message = "Shopfront not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StockImageUploadResponse 
            { 
                Success = false, 
                StockId = stockId,
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error uploading stock image for stock {stockId}");
            return StatusCode(StatusCodes.Status500InternalServerError, new StockImageUploadResponse 
            { 
                Success = false, 
                StockId = stockId,
                Message = "An error occurred while uploading the image" 
            });
        }
        finally
        {
            // Released in finally on every path after acquisition, including the 400, 404, 499 and
            // 500 responses.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Checks stocktake audit state before a count begins, using StockService. It is a read, so no
    /// write lock is taken. The service result maps to 200 on success and 400 otherwise, and a
    /// missing database file maps to 404.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stocktake/initcheck")]
    [LogEndpoint(Name = "StocktakeInitCheck", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> StocktakeInitCheck(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StocktakeInitRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // device.Id is passed so the service's work is tied to the calling device.
            var result = StockService.Instance.GetStocktakeAuditAsync(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            // Success picks 200, anything else 400, with the service's result as the body either
            // way.
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for stocktake init check");
            return NotFound(new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during stocktake init check");
            return StatusCode(StatusCodes.Status500InternalServerError, new StocktakeAuditResponse 
            { 
                Success = false, 
                Message = "An error occurred while checking audits" 
            });
        }
    }

    /// <summary>
    /// Commits counted stocktake items. A trial licence with a positive item limit is checked
    /// before the lock, so an over-limit batch is refused with 409 without waiting. The commit runs
    /// under the shopfront write lock. A successful trial commit adds the batch size to the licence
    /// usage, and every response then carries the refreshed trial counters.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/stocktake/commit")]
    [LogEndpoint(Name = "StocktakeCommit", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> StocktakeCommit(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StocktakeCommitRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Failure bodies use StocktakeCommitResponse so the device reads the trial fields from
            // one type.
            return Unauthorized(new StocktakeCommitResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StocktakeCommitResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }
        // ---- Pre-check trial limit BEFORE doing any work -------------------
        var requestedCount = request?.Data?.Count ?? 0;
        // requestedCount is the number of items in the request's Data list. A null request or null
        // Data counts as 0, which always fits the trial check.
        var cfg = AppConfig.Instance;
        // A LicenseManager is created per request with the default root path and the account and
        // product token from configuration.
        var licenseManager = new LicenseManager(LicenseManager.GetDefaultRootPath(),
            cfg.KeygenAccount, cfg.KeygenProductToken);
        // Syncing before LoadConfig means the limit check uses the counts as refreshed by the
        // sync. An exception here occurs before the try, so this method does not turn it into a
        // 500 response.
        await licenseManager.SyncMaxUsesAsync(cancellationToken);
        var licenseConfig = licenseManager.LoadConfig();
        // The check applies only to trial licences with a limit above 0. A null config, a
        // non-trial licence or a zero limit all skip it.
        if (licenseConfig?.IsTrialLicense == true && licenseConfig.StocktakeItemLimit > 0)
        {
            var preRemaining = licenseConfig.StocktakeItemsRemaining;
            // With limit 100 and 10 remaining, a batch of 10 passes and a batch of 11 is refused;
            // the whole batch is refused, not trimmed to fit.
            if (requestedCount > preRemaining)
            {
                // 409 separates a licence limit from busy (503) and bad-request (400) responses,
                // and the body gives the limit, used and remaining counts.
                return StatusCode(StatusCodes.Status409Conflict, new StocktakeCommitResponse
                {
                    Success = false,
                    Message = $"Trial stocktake limit reached ({licenseConfig.StocktakeItemsUsed}/{licenseConfig.StocktakeItemLimit}). Upgrade to continue.",
                    TrialLimit = licenseConfig.StocktakeItemLimit,
                    TrialUsed = licenseConfig.StocktakeItemsUsed,
                    TrialRemaining = preRemaining
                });
            }
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // The lock is taken after the licence check, so over-limit batches never wait on other
        // writers.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new StocktakeCommitResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // request is passed even if null; the service decides how an empty commit is answered.
            var result = StockService.Instance.CommitStocktakeAsync(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            // Device details are saved before the usage increment, so a failure in the licence
            // call still leaves the device record updated.
            AppConfig.Instance.Save();
            
            // Increment count only if successful
            if (result.Success)
            {
                // The increment is the requested item count, not a count taken from the service's
                // result, and it applies only under the same trial conditions as the pre-check.
                if (licenseConfig?.IsTrialLicense == true && licenseConfig.StocktakeItemLimit > 0)
                {
                    // Uses the same LicenseManager instance and the same token as the pre-check.
                    await licenseManager.IncrementLicenseUsesAsync(requestedCount, cancellationToken);
                }
            }

            // Attach current trial state so the device can refresh its counter
            await licenseManager.SyncMaxUsesAsync(cancellationToken);
            // Reloaded after the sync for every licence type and for failed commits too. A null
            // config leaves all three trial fields at 0.
            var refreshed = licenseManager.LoadConfig();
            // These three fields are set on the service's result object, so both the 200 and the
            // 400 bodies carry them.
            result.TrialLimit     = refreshed?.StocktakeItemLimit ?? 0;
            result.TrialUsed      = refreshed?.StocktakeItemsUsed ?? 0;
            result.TrialRemaining = refreshed?.StocktakeItemsRemaining ?? 0;

            // The trial fields go back on both outcomes so the device can refresh its counter even
            // when the commit was rejected.
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (Exception ex)
        {
            // There is no separate cancellation branch here, so a cancelled commit is reported as
            // 500 like any other error.
            Logger.LogError(ex, "Error during stocktake commit");
            return StatusCode(StatusCodes.Status500InternalServerError, new StocktakeCommitResponse 
            { 
                Success = false, 
                Message = "An error occurred while saving stocktake data" 
            });
        }
        finally
        {
            // Released on every path after acquisition, including licence-call failures inside the
            // try.
            writeLock.Release();
        }
    }

    // ==================== STOCKTAKE BACKUP ENDPOINTS (Save/Resume) ====================

    [HttpPost("shopfronts/{shopfrontId}/stocktake/backup")]
    [LogEndpoint(Name = "StocktakeBackupSave", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> SaveStocktakeBackup(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] StocktakeBackupRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Saves a stocktake backup so a count can be resumed. It shares the write lock with
            // other shopfront writes but waits on it with no timeout. The save call is awaited,
            // unlike most service calls in this class.
            return Unauthorized(new StocktakeBackupSaveResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StocktakeBackupSaveResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            // Backup save uses the StockService rate limiter, the same one as stock lookups, so
            // both kinds of call come from one per-device budget.
            return StatusCode(StatusCodes.Status429TooManyRequests, new StocktakeBackupSaveResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // No timeout: the request waits until the lock is free or its token is cancelled, so this
        // action has no 503 busy response. A cancelled wait throws before the try.
        await writeLock.WaitAsync(cancellationToken);
        
        try
        {
            // Awaited because this service method returns a task, unlike the other StockService
            // calls used above.
            var result = await StockService.Instance.SaveStocktakeBackupAsync(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            // A save the service rejects comes back as 400 with its message.
            return result.Success ? Ok(result) : BadRequest(result);
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StocktakeBackupSaveResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error saving stocktake backup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StocktakeBackupSaveResponse 
            { 
                Success = false, 
                Message = "An error occurred while saving the backup" 
            });
        }
        finally
        {
            // Released in finally; the acquisition above has no timeout branch, so every path
            // through the try releases.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Lists the stocktake backups for this shopfront and device without taking the write lock. The
    /// service result is always returned with 200, whatever its Success value.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/stocktake/backup")]
    [LogEndpoint(Name = "StocktakeBackupList", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> ListStocktakeBackups(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StocktakeBackupListResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StocktakeBackupListResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new StocktakeBackupListResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // Both shopfront and device ID are passed, so the service receives the caller's device
            // along with the shopfront.
            var result = StockService.Instance.ListStocktakeBackupsAsync(shopfrontId, device.Id, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            // Ok is used whatever the result's Success value, so an unsuccessful listing still has
            // status 200 and reports failure only in the body.
            return Ok(result);
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StocktakeBackupListResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error listing stocktake backups");
            return StatusCode(StatusCodes.Status500InternalServerError, new StocktakeBackupListResponse 
            { 
                Success = false, 
                Message = "An error occurred while listing backups" 
            });
        }
    }

    /// <summary>
    /// Loads one backup by the file name given in the route. Shopfront and device ID go to the
    /// service along with the name. A result the service marks unsuccessful becomes 404.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/stocktake/backup/{fileName}")]
    [LogEndpoint(Name = "StocktakeBackupGet", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetStocktakeBackup(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        string fileName,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new StocktakeBackupGetResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new StocktakeBackupGetResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited
        if (StockService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new StocktakeBackupGetResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // Awaited, like the save; the file name from the route is passed through unchanged.
            var result = await StockService.Instance.GetStocktakeBackupAsync(shopfrontId, device.Id, fileName, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            // Any unsuccessful result is returned as 404 with the service's message.
            return result.Success ? Ok(result) : NotFound(result);
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new StocktakeBackupGetResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error loading stocktake backup");
            return StatusCode(StatusCodes.Status500InternalServerError, new StocktakeBackupGetResponse 
            { 
                Success = false, 
                Message = "An error occurred while loading the backup" 
            });
        }
    }

    // ==================== STOCKTAKE LIMIT ENDPOINTS ====================

    [HttpGet("stocktake/limit")]
    [LogEndpoint(Name = "StocktakeLimit", SlowThresholdMs = 100, LogRequest = false)]
    public async Task<IActionResult> GetStocktakeLimit(
        [FromHeader(Name = "X-Api-Key")] string? apiKey)
    {
        // Reports the stocktake item limit without syncing, so it returns the counts as last
        // stored locally. It needs only a valid key and no shopfront. Remaining is clamped at
        // zero.
        await Task.CompletedTask;

        // The device from the key check is not used further; only validity matters here.
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new { Success = false, Message = "Invalid or missing API key" });
        }

        var config = AppConfig.Instance;
        // A fresh LicenseManager is built from configuration each call, the same way as in the
        // commit endpoint.
        var licenseManager = new LicenseManager(LicenseManager.GetDefaultRootPath(),
            config.KeygenAccount, config.KeygenProductToken);
        // Unlike the write endpoints, no SyncMaxUsesAsync runs first, so figures can differ from
        // those a commit reports after its sync.
        var licenseConfig = licenseManager.LoadConfig();

        // A null config gives limit 0 and used 0, so the response shows no limit and nothing
        // remaining.
        var limit = licenseConfig?.StocktakeItemLimit ?? 0;
        var used = licenseConfig?.StocktakeItemsUsed ?? 0;

        // Remaining is Math.Max(0, limit - used): limit 100 and used 120 give 0, not -20. Limit 0
        // always gives 0.
        return Ok(new
        {
            Success = true,
            Limit = limit,
            Used = used,
            Remaining = Math.Max(0, limit - used)
        });
    }

    // ==================== SECURITY / AUTHENTICATION ENDPOINTS ====================

    [HttpGet("shopfronts/{shopfrontId}/security/permissions")]
    [LogEndpoint(Name = "SecurityPermissions", SlowThresholdMs = 200, LogRequest = false)]
    public async Task<IActionResult> GetSecurityPermissions(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Returns the permissions catalogue from SecurityService after the key and binding checks.
        // The catalogue call takes no shopfront or token. There is no try block here, so any
        // exception goes to the framework's own handling instead of a 500 body built in this
        // class.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new { Success = false, Message = "Invalid or missing API key" });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { Success = false, Message = "Device does not have access to this shopfront" });
        }

        // The shopfrontId is used only for the binding check and the device record; the catalogue
        // request does not receive it.
        var response = SecurityService.Instance.GetPermissionsCatalogAsync();

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        AppConfig.Instance.Save();

        // The service's response object is returned as is with 200.
        return Ok(response);
    }

    [HttpGet("shopfronts/{shopfrontId}/security/groups")]
    [LogEndpoint(Name = "SecurityGroups", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetSecurityGroups(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new SecurityGroupsResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new SecurityGroupsResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // Security groups are read for the given shopfront; an unsuccessful result becomes 404
        // below.
        var result = SecurityService.Instance.GetGroupsAsync(shopfrontId, cancellationToken);

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        AppConfig.Instance.Save();

        // The result's Success alone picks 200 or 404.
        return result.Success ? Ok(result) : NotFound(result);
    }

    [HttpGet("shopfronts/{shopfrontId}/security/staff")]
    [LogEndpoint(Name = "SecurityStaff", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetSecurityStaff(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new SecurityStaffResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new SecurityStaffResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // Returns the staff list from SecurityService; no rate limit or try block applies in this
        // action.
        var result = SecurityService.Instance.GetStaffAsync(shopfrontId, cancellationToken);

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        AppConfig.Instance.Save();

        return result.Success ? Ok(result) : NotFound(result);
    }

    /// <summary>
    /// The :int constraint on staffId means a non-numeric value does not match this route.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/security/staff/{staffId:int}")]
    [LogEndpoint(Name = "SecurityStaffDetail", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetSecurityStaffById(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        int staffId,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new SecurityStaffDetailResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new SecurityStaffDetailResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // An unknown staff ID comes back as an unsuccessful result and is mapped to 404 below.
        var result = SecurityService.Instance.GetStaffByIdAsync(shopfrontId, staffId, cancellationToken);

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        AppConfig.Instance.Save();

        return result.Success ? Ok(result) : NotFound(result);
    }

    /// <summary>
    /// The barcode is taken from a single route segment, so it cannot contain a slash; it is passed
    /// to the service as given.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/security/staff/barcode/{barcode}")]
    [LogEndpoint(Name = "SecurityStaffByBarcode", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetSecurityStaffByBarcode(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        string barcode,
        CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new SecurityStaffDetailResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new SecurityStaffDetailResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // Looks up staff by barcode; the response shape is the same detail type as the lookup by
        // ID.
        var result = SecurityService.Instance.GetStaffByBarcodeAsync(shopfrontId, barcode, cancellationToken);

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        AppConfig.Instance.Save();

        return result.Success ? Ok(result) : NotFound(result);
    }

    /// <summary>
    /// Checks a staff number and password against the shopfront's security data through
    /// SecurityService. A null body passes null for both values instead of failing. A rejected
    /// login returns 401 through the private Unauthorized helper, with the service's result as the
    /// body.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/security/authenticate")]
    [LogEndpoint(Name = "SecurityAuthenticate", SlowThresholdMs = 1500, LogRequest = true)]
    public async Task<IActionResult> AuthenticateStaff(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] SecurityAuthRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new SecurityAuthResponse
            {
                Success = false,
                Message = "Invalid or missing API key"
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new SecurityAuthResponse
            {
                Success = false,
                Message = "Device does not have access to this shopfront"
            });
        }

        // The ?. operators let a missing body reach the service as two nulls; the service decides
        // the outcome.
        var result = SecurityService.Instance.AuthenticateAsync(
            shopfrontId,
            request?.StaffNo,
            request?.Password,
            cancellationToken);

        device.ShopfrontId = shopfrontId;
        device.LastConnected = DateTime.Now;
        device.IpAddress = GetClientIpAddress();
        // The device record is updated and saved whether or not the staff login succeeded.
        AppConfig.Instance.Save();

        // A failed staff login and a bad device key both return 401, told apart only by their
        // bodies.
        return result.Success ? Ok(result) : Unauthorized(result);
    }

    // ==================== CUSTOMER SYNC ENDPOINTS ====================

    [HttpGet("shopfronts/{shopfrontId}/customers/metadata")]
    [LogEndpoint(Name = "CustomerSyncMetadata", SlowThresholdMs = 2000, LogRequest = false)]
    public async Task<IActionResult> GetCustomerSyncMetadata(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        CancellationToken cancellationToken)
    {
        // Returns sync metadata for the shopfront's customers, read directly by CustomerDbHelper.
        // It takes no rate limit or lock. A missing database maps to 404 and cancellation to 499.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        try
        {
            // Read directly from the database with the request's token.
            var metadata = CustomerDbHelper.GetCustomerSyncMetadata(shopfrontId, cancellationToken);
            
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // Metadata is wrapped with the shopfront ID and returned unchanged.
            return Ok(new CustomerSyncMetadataResponse 
            { 
                Success = true,
                ShopfrontId = shopfrontId,
                Metadata = metadata
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer metadata");
            return NotFound(new CustomerSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerSyncMetadataResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during customer metadata lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerSyncMetadataResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching customer metadata" 
            });
        }
    }

    /// <summary>
    /// Customer counterpart of GetStockIdsInRange. It has the same ordering check and the same
    /// 50000 limit on the gap between bounds.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/customers/ids")]
    [LogEndpoint(Name = "CustomerIdsRange", SlowThresholdMs = 3000, LogRequest = true)]
    public async Task<IActionResult> GetCustomerIdsInRange(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CustomerIdsRangeRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        if (request.FromCustomerId > request.ToCustomerId)
        {
            // Equal bounds pass; only a From greater than To is refused.
            return BadRequest(new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "from_customer_id must be less than or equal to to_customer_id" 
            });
        }

        const int MaxIdsLimit = 50000;
        // As with stock, the limit is on To minus From: 100 to 50100 passes with a difference of
        // exactly 50000.
        var requestedSize = request.ToCustomerId - request.FromCustomerId;
        if (requestedSize > MaxIdsLimit)
        {
            return BadRequest(new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = $"Range size exceeds maximum allowed ({MaxIdsLimit}). Use smaller chunks." 
            });
        }

        try
        {
            // The bounds are passed through unchanged; the helper decides whether they are
            // inclusive.
            var customerIds = CustomerDbHelper.GetCustomerIdsInRange(
                shopfrontId, 
                request.FromCustomerId, 
                request.ToCustomerId, 
                cancellationToken
            );

            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // Count is the number of IDs actually returned, not the width of the range.
            return Ok(new CustomerIdsRangeResponse 
            { 
                Success = true,
                ShopfrontId = shopfrontId,
                FromCustomerId = request.FromCustomerId,
                ToCustomerId = request.ToCustomerId,
                CustomerIds = customerIds,
                Count = customerIds.Count
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer IDs lookup");
            return NotFound(new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during customer IDs lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerIdsRangeResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching customer IDs" 
            });
        }
    }

    /// <summary>
    /// Looks up customers through CustomerService after key, binding and rate-limit checks. It is a
    /// read, so no write lock is taken. An unsuccessful result is reported as 404.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/customers")]
    [LogEndpoint(Name = "CustomerLookup", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> GetCustomers(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CustomerLookupRequest request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;
        
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // CustomerService keeps its own per-device limit, separate from the StockService and
        // TransactionService ones.
        if (CustomerService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // The service receives the device ID along with the request.
            var result = CustomerService.Instance.GetCustomersAsync(shopfrontId, device.Id, request, cancellationToken);
            
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                // Not-found or other unsuccessful lookups are returned as 404 with the service's
                // message.
                return NotFound(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer lookup");
            return NotFound(new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during customer lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerLookupResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching customer data" 
            });
        }
    }

    /// <summary>
    /// Applies customer changes. After the usual checks it syncs and loads the licence, and refuses
    /// with 403 when the stored licence is marked invalid. It then takes the shopfront write lock
    /// for up to 30 seconds and runs the update through CustomerService.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/customers/update")]
    [LogEndpoint(Name = "CustomerUpdate", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> UpdateCustomers(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CustomerUpdateRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        if (CustomerService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Check license read-only mode
        var updConfig = AppConfig.Instance;
        // The licence check runs after the rate limit and before the lock, so a read-only
        // installation refuses writes without queuing behind other writers.
        var updMgr = new LicenseManager(LicenseManager.GetDefaultRootPath(), updConfig.KeygenAccount, updConfig.KeygenProductToken);
        // The sync and load run outside any try, so their exceptions are not converted to the 500
        // body built below.
        await updMgr.SyncMaxUsesAsync(cancellationToken);
        var updCfg = updMgr.LoadConfig();
        // Only an explicit false blocks the write. A null config or a null LastValid makes the
        // comparison false, and the update goes ahead.
        if (updCfg?.LastValid == false)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerUpdateResponse
            {
                Success = false,
                Message = "Customer updates are disabled in read-only mode. Please activate your license to enable editing."
            });
        }

        // Customer writes share the shopfront's lock with stock, stocktake, image and transaction
        // writes, so all of them are serialized together.
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // The update runs inside the lock and its result decides 200 or 400.
            var result = CustomerService.Instance.UpdateCustomersAsync(shopfrontId, device.Id, request, cancellationToken);
            
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                // A rejected update is returned as 400 with the service's message.
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer update");
            return NotFound(new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during customer update");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerUpdateResponse 
            { 
                Success = false, 
                Message = "An error occurred while updating customer data" 
            });
        }
        finally
        {
            // Released in finally on every path after acquisition.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Creates customers and mirrors UpdateCustomers step for step: key, binding, CustomerService
    /// rate limit, licence check, 30-second lock, then the service call with 400 for an
    /// unsuccessful result.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/customers/create")]
    [LogEndpoint(Name = "CustomerCreate", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> CreateCustomers(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CustomerCreateRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        if (CustomerService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Check license read-only mode
        var creConfig = AppConfig.Instance;
        var creMgr = new LicenseManager(LicenseManager.GetDefaultRootPath(), creConfig.KeygenAccount, creConfig.KeygenProductToken);
        await creMgr.SyncMaxUsesAsync(cancellationToken);
        var creCfg = creMgr.LoadConfig();
        // Only LastValid equal to false blocks creation, the same rule as the update endpoint.
        if (creCfg?.LastValid == false)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerCreateResponse
            {
                Success = false,
                Message = "Customer creation is disabled in read-only mode. Please activate your license to enable editing."
            });
        }

        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // A timeout answers 503 before the try, so no Release follows it.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // Creation runs while this request holds the shopfront's write slot.
            var result = CustomerService.Instance.CreateCustomersAsync(shopfrontId, device.Id, request, cancellationToken);
            
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer create");
            return NotFound(new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during customer create");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerCreateResponse 
            { 
                Success = false, 
                Message = "An error occurred while creating customer data" 
            });
        }
        finally
        {
            // Released in finally so a failed creation does not block later writes.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Returns a customer's owing amount, credit limit and remaining credit, each rounded to two
    /// decimals. The customer ID must be above 0. There is no rate limit or lock; busy, missing
    /// database and cancellation map to 503, 404 and 499.
    /// </summary>
    [HttpGet("shopfronts/{shopfrontId}/customers/{customerId:int}/balance")]
    [LogEndpoint(Name = "CustomerBalance", SlowThresholdMs = 5000, LogRequest = false)]
    public async Task<IActionResult> GetCustomerBalance(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        int customerId,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CustomerBalanceResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CustomerBalanceResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // The :int route constraint lets 0 and negative IDs match, so they are refused here with
        // 400.
        if (customerId <= 0)
        {
            return BadRequest(new CustomerBalanceResponse 
            { 
                Success = false, 
                Message = "Invalid customer_id. Must be greater than 0." 
            });
        }

        try
        {
            // The helper returns all three figures in one tuple from the database.
            var (owing, creditLimit, remainingCredit) =
                CustomerDbHelper.GetCustomerOwingBalance(shopfrontId, customerId, cancellationToken);

            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();

            // Math.Round with two digits uses the default to-even rule at midpoints, so 12.125
            // becomes 12.12, not 12.13.
            return Ok(new CustomerBalanceResponse
            {
                Success = true,
                ShopfrontId = shopfrontId,
                CustomerId = customerId,
                OwingAmount = Math.Round(owing, 2),
                CreditLimit = Math.Round(creditLimit, 2),
                RemainingCredit = Math.Round(remainingCredit, 2)
            });
        }
        catch (DatabaseBusyException busyEx)
        {
            Logger.LogWarning($"Database busy during customer balance lookup: {busyEx.Message}");
            // Error bodies carry CustomerId so the device can tell which balance request failed.
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CustomerBalanceResponse 
            { 
                Success = false, 
                CustomerId = customerId,
                Message = "Server is busy processing another request. Please try again shortly." 
            });
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for customer balance lookup");
            return NotFound(new CustomerBalanceResponse 
            { 
                Success = false, 
                CustomerId = customerId,
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CustomerBalanceResponse 
            { 
                Success = false, 
                CustomerId = customerId,
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error during customer balance lookup for customer {customerId}");
            return StatusCode(StatusCodes.Status500InternalServerError, new CustomerBalanceResponse 
            { 
                Success = false, 
                CustomerId = customerId,
                Message = "An error occurred while fetching customer balance" 
            });
        }
    }

    /// <summary>
    /// Returns a customer's transactions through TransactionService. The customerId parameter has
    /// no route constraint, so a non-numeric value fails binding and [ApiController] answers 400.
    /// The body is optional, and an unsuccessful result becomes 404.
    /// </summary>
    [HttpPost("shopfronts/{shopfrontId}/customers/{customerId}/transactions")]
    [LogEndpoint(Name = "CustomerTransactions", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> GetCustomerTransactions(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        int customerId,
        [FromBody] TransactionRequest? request,
        CancellationToken cancellationToken)
    {
        // Completes at once; the method body runs synchronously.
        await Task.CompletedTask;

        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new TransactionResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new TransactionResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // TransactionService applies its own per-device limit for these reads.
        if (TransactionService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new TransactionResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        try
        {
            // Ensure the URL parameter takes precedence so clients cannot
            // request another customer's ledger by putting them in the body.
            var effectiveRequest = request ?? new TransactionRequest();
            // An absent body is replaced by a default request, then the route's ID is written over
            // any body value. A body naming customer 42 on the route for customer 7 returns
            // customer 7's transactions.
            effectiveRequest.CustomerId = customerId;

            // The service receives the adjusted request, never the raw body.
            var result = TransactionService.Instance.GetCustomerTransactionsAsync(shopfrontId, device.Id, effectiveRequest, cancellationToken);
            
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                // An unsuccessful result is returned as 404.
                return NotFound(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for transaction lookup");
            return NotFound(new TransactionResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new TransactionResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during transaction lookup");
            return StatusCode(StatusCodes.Status500InternalServerError, new TransactionResponse 
            { 
                Success = false, 
                Message = "An error occurred while fetching transaction data" 
            });
        }
    }

    // ==================== WRITE TRANSACTION ENDPOINTS ====================

    [HttpPost("shopfronts/{shopfrontId}/transactions/invoice")]
    [LogEndpoint(Name = "CreateInvoice", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> CreateInvoice(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CreateInvoiceRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Creates an invoice through WriteTransactionService. It shares the gate used by every
            // transaction write here: key, binding, write-transaction rate limit, synced licence
            // check and a 30-second shopfront lock. A result the service rejects becomes 400.
            return Unauthorized(new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited for write operations
        if (WriteTransactionService.Instance.IsRateLimited(device.Id))
        {
            // WriteTransactionService has its own limiter, separate from the one for transaction
            // reads.
            return StatusCode(StatusCodes.Status429TooManyRequests, new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Check license read-only mode
        var invConfig = AppConfig.Instance;
        var invMgr = new LicenseManager(LicenseManager.GetDefaultRootPath(), invConfig.KeygenAccount, invConfig.KeygenProductToken);
        // The licence is synced on each call, so each invoice request makes this call before the
        // lock is requested.
        await invMgr.SyncMaxUsesAsync(cancellationToken);
        var invCfg = invMgr.LoadConfig();
        // Only an explicit false blocks; a missing licence config lets the invoice through.
        if (invCfg?.LastValid == false)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateInvoiceResponse
            {
                Success = false,
                Message = "Transaction creation is disabled in read-only mode. Please activate your license to enable editing."
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // A cancelled wait throws here, outside the try; a timeout returns false and is answered
        // with 503 below.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // Invoice creation runs inside the lock, so only one write per shopfront runs at a
            // time.
            var result = WriteTransactionService.Instance.CreateInvoice(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for invoice creation");
            return NotFound(new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during invoice creation");
            return StatusCode(StatusCodes.Status500InternalServerError, new CreateInvoiceResponse 
            { 
                Success = false, 
                Message = "An error occurred while creating the invoice" 
            });
        }
        finally
        {
            // Released in finally on every path after acquisition.
            writeLock.Release();
        }
    }

    // ==================== SALES ORDER/QUOTE ENDPOINTS ====================

    [HttpPost("shopfronts/{shopfrontId}/transactions/salesorder")]
    [LogEndpoint(Name = "CreateSalesOrder", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> CreateSalesOrder(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CreateSalesOrderRequest request,
        CancellationToken cancellationToken)
    {
        // Force transaction type to SO for sales orders
        request.TransactionType = "SO";
        // The route decides the type: any TransactionType sent in the body is overwritten, so a
        // body saying "QU" on this route is still saved as "SO". The bound request object is
        // changed before the shared helper runs.
        return await CreateSalesOrderOrQuote(apiKey, shopfrontId, request, cancellationToken);
    }

    [HttpPost("shopfronts/{shopfrontId}/transactions/quote")]
    [LogEndpoint(Name = "CreateQuote", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> CreateQuote(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CreateSalesOrderRequest request,
        CancellationToken cancellationToken)
    {
        // Force transaction type to QU for quotes
        request.TransactionType = "QU";
        // Same as the sales-order action, with type "QU"; both routes then follow one code path.
        return await CreateSalesOrderOrQuote(apiKey, shopfrontId, request, cancellationToken);
    }

    /// <summary>
    /// Shared body for sales orders and quotes. It keeps its own gate of key, binding, write rate
    /// limit, licence check and 30-second lock, and passes the type in the request. The
    /// human-readable name derived from the type is used in log and error messages.
    /// </summary>
    private async Task<IActionResult> CreateSalesOrderOrQuote(
        string? apiKey,
        string shopfrontId,
        CreateSalesOrderRequest request,
        CancellationToken cancellationToken)
    {
        // Any type other than "QU" is labelled "Sales Order"; both callers set the type first, so
        // the label always matches the route.
        var transactionTypeName = request.TransactionType == "QU" ? "Quote" : "Sales Order";

        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            return Unauthorized(new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited for write operations
        if (WriteTransactionService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Check license read-only mode
        var soConfig = AppConfig.Instance;
        var soMgr = new LicenseManager(LicenseManager.GetDefaultRootPath(), soConfig.KeygenAccount, soConfig.KeygenProductToken);
        await soMgr.SyncMaxUsesAsync(cancellationToken);
        var soCfg = soMgr.LoadConfig();
        // The read-only message starts with the type name, so a quote gets "Quote creation is
        // disabled".
        if (soCfg?.LastValid == false)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateSalesOrderResponse
            {
                Success = false,
                Message = transactionTypeName + " creation is disabled in read-only mode. Please activate your license to enable editing."
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // Sales orders and quotes queue on the same shopfront lock as invoices and laybys.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // Both types go to CreateSalesOrder; the type set by the calling action is what
            // distinguishes them.
            var result = WriteTransactionService.Instance.CreateSalesOrder(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            // ToLower turns the label into "sales order" or "quote" for the log and messages.
            Logger.LogError(ex, $"Database not found for {transactionTypeName.ToLower()} creation");
            return NotFound(new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, $"Error during {transactionTypeName.ToLower()} creation");
            return StatusCode(StatusCodes.Status500InternalServerError, new CreateSalesOrderResponse 
            { 
                Success = false, 
                Message = $"An error occurred while creating the {transactionTypeName.ToLower()}" 
            });
        }
        finally
        {
            // Released in finally on every path after acquisition.
            writeLock.Release();
        }
    }

    // ==================== LAYBY ENDPOINT ====================

    [HttpPost("shopfronts/{shopfrontId}/transactions/layby")]
    [LogEndpoint(Name = "CreateLayby", SlowThresholdMs = 5000, LogRequest = true)]
    public async Task<IActionResult> CreateLayby(
        [FromHeader(Name = "X-Api-Key")] string? apiKey,
        string shopfrontId,
        [FromBody] CreateLaybyRequest request,
        CancellationToken cancellationToken)
    {
        // Validate API key
        if (!ValidateDeviceApiKey(apiKey, out var device))
        {
            // Creates a layby through WriteTransactionService. It uses the same gate and error
            // mapping as CreateInvoice: write rate limit, synced licence check, 30-second
            // shopfront lock, and 400 for a result the service rejects.
            return Unauthorized(new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Invalid or missing API key" 
            });
        }

        // Check if device is restricted to a specific shopfront
        if (!string.IsNullOrEmpty(device!.AllowedShopfrontId) && device.AllowedShopfrontId != shopfrontId)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Device does not have access to this shopfront" 
            });
        }

        // Check if device is rate-limited for write operations
        if (WriteTransactionService.Instance.IsRateLimited(device.Id))
        {
            return StatusCode(StatusCodes.Status429TooManyRequests, new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Too many requests. Please wait before retrying." 
            });
        }

        // Check license read-only mode
        var lbConfig = AppConfig.Instance;
        var lbMgr = new LicenseManager(LicenseManager.GetDefaultRootPath(), lbConfig.KeygenAccount, lbConfig.KeygenProductToken);
        await lbMgr.SyncMaxUsesAsync(cancellationToken);
        var lbCfg = lbMgr.LoadConfig();
        // Only an explicit false LastValid blocks layby creation; a null config does not.
        if (lbCfg?.LastValid == false)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new CreateLaybyResponse
            {
                Success = false,
                Message = "Layby creation is disabled in read-only mode. Please activate your license to enable editing."
            });
        }

        // Get global write lock for this shopfront to serialize writes
        var writeLock = GetShopfrontWriteLock(shopfrontId);
        // A 30-second bounded wait, with the same timeout and cancellation behaviour as the other
        // transaction writes.
        var lockAcquired = await writeLock.WaitAsync(TimeSpan.FromSeconds(30), cancellationToken);
        
        if (!lockAcquired)
        {
            return StatusCode(StatusCodes.Status503ServiceUnavailable, new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Shopfront is busy. Please wait and try again." 
            });
        }

        try
        {
            // Layby creation runs inside the shopfront lock.
            var result = WriteTransactionService.Instance.CreateLayby(shopfrontId, device.Id, request, cancellationToken);
            
            // Update device last connected time and shopfront connection
            device.ShopfrontId = shopfrontId;
            device.LastConnected = DateTime.Now;
            device.IpAddress = GetClientIpAddress();
            AppConfig.Instance.Save();
            
            if (!result.Success)
            {
                return BadRequest(result);
            }

            return Ok(result);
        }
        catch (System.IO.FileNotFoundException ex)
        {
            Logger.LogError(ex, "Database not found for layby creation");
            return NotFound(new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Shopfront database not found" 
            });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(499, new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "Request cancelled" 
            });
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Error during layby creation");
            return StatusCode(StatusCodes.Status500InternalServerError, new CreateLaybyResponse 
            { 
                Success = false, 
                Message = "An error occurred while creating the layby" 
            });
        }
        finally
        {
            // Released in finally on every path after acquisition.
            writeLock.Release();
        }
    }

    /// <summary>
    /// Mutable record of one tracked data task, shared by reference between ReceiveData, which sets
    /// Status and EndTime, and GetActiveTasks, which reads them. StartTime and EndTime are UTC; a
    /// null EndTime means the task is still running, and Duration is then measured to the current
    /// time.
    /// </summary>
    private class TaskInfo
    {
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string TaskId { get; set; } = "";
        public string Token { get; set; } = "";
        public string Status { get; set; } = "";
    }
}
