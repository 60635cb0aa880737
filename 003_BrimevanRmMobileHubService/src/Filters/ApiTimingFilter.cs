/*
 * Wraps each MVC action: it logs the serialized arguments, times the run, records per-endpoint
 * metrics, logs timing and response, and adds timing headers. Settings come from a
 * LogEndpointAttribute on the action method only, falling back to built-in defaults. Exceptions
 * that escape the pipeline are recorded as 500 and rethrown.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Primitives;

namespace Brimevan.Rm.MobileHub.Service.Filters;

public class ApiTimingFilter : IAsyncActionFilter
{
    /// <summary>
    /// Argument types left out of request logging. IsSerializable also drops any type assignable to
    /// these, so a MemoryStream argument is skipped as well.
    /// </summary>
    private static readonly HashSet<Type> NonSerializableTypes = new()
    {
        typeof(System.Threading.CancellationToken),
        typeof(global::Microsoft.AspNetCore.Http.IFormFile),
        typeof(global::Microsoft.AspNetCore.Http.IFormFileCollection),
        typeof(System.IO.Stream),
        typeof(global::Microsoft.AspNetCore.Http.HttpContext),
        typeof(global::Microsoft.AspNetCore.Http.HttpRequest),
        typeof(global::Microsoft.AspNetCore.Http.HttpResponse),
    };

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var stopwatch = Stopwatch.StartNew();
        var httpMethod = context.HttpContext.Request.Method;
        var path = context.HttpContext.Request.Path.ToString();
        // Built from the raw path, so "GET /api/items/5" and "GET /api/items/6" count as separate
        // metric keys.
        var endpointKey = $"{httpMethod} {path}";

        // Get custom attribute if present (defined on endpoint method)
        var endpointAttr = (context.ActionDescriptor as Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor)?.MethodInfo.GetCustomAttributes(true)
            .OfType<LogEndpointAttribute>()
            .FirstOrDefault();

        // Without the attribute, the request path is the display name and every flag below is on.
        var endpointName = endpointAttr?.Name ?? path;
        var logRequest = endpointAttr?.LogRequest ?? true;
        var logResponse = endpointAttr?.LogResponse ?? true;
        var logTiming = endpointAttr?.LogTiming ?? true;
        // Same 1000 ms default that the attribute itself uses.
        var slowThreshold = endpointAttr?.SlowThresholdMs ?? 1000;

        // Log request
        if (logRequest)
        {
            var requestData = SerializeActionArguments(context.ActionArguments);
            Logger.LogRequest(endpointName, requestData);
        }

        string? errorMessage = null;
        bool isError = false;

        try
        {
            var executedContext = await next();

            stopwatch.Stop();

            // Read after the action has run; the response still holds the default status until the
            // result is written, so the result's own status comes first.
            var statusCode = (executedContext.Result as ObjectResult)?.StatusCode ?? (executedContext.Result as StatusCodeResult)?.StatusCode ?? context.HttpContext.Response.StatusCode;
            isError = statusCode >= 400;

            // An exception thrown by the action arrives here on the executed context rather than
            // as a throw, so it is still timed and recorded with the status read above.
            if (executedContext.Exception != null)
            {
                isError = true;
                errorMessage = executedContext.Exception.Message;
            }

            // Record in endpoint metrics, errors included
            EndpointMetrics.RecordRequest(endpointKey, stopwatch.Elapsed, statusCode, isError);

            // Log timing before response
            if (logTiming)
            {
                LogTimingResult(httpMethod, path, stopwatch.Elapsed, statusCode, slowThreshold, errorMessage);
            }

            // Log response if enabled
            if (logResponse && executedContext.Result != null)
            {
                // Only the name and duration are logged; the response body is not passed.
                Logger.LogResponse(endpointName, null, stopwatch.Elapsed);
            }

            // Add timing headers
            context.HttpContext.Response.Headers["X-Response-Time-Ms"] = stopwatch.ElapsedMilliseconds.ToString();
            context.HttpContext.Response.Headers["X-Endpoint-Name"] = endpointName;
        }
        catch (Exception ex)
        {
            // Reached when next() itself throws. The status is fixed at 500, whatever the response
            // holds.
            stopwatch.Stop();

            isError = true;
            errorMessage = ex.Message;

            // Record in endpoint metrics
            EndpointMetrics.RecordRequest(endpointKey, stopwatch.Elapsed, global::Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError, true);

            Logger.LogError(ex, $"Exception in {endpointName}");
            Logger.LogApiTiming(httpMethod, path, stopwatch.Elapsed, global::Microsoft.AspNetCore.Http.StatusCodes.Status500InternalServerError, errorMessage);

            // Rethrowing keeps the original stack, so outer handlers still see the failure.
            throw;
        }
    }

    /// <summary>
    /// Returns null when there are no arguments or all are filtered out. Null-valued arguments are
    /// dropped. A failure, such as a graph deeper than MaxDepth 5, becomes a bracketed message, so
    /// logging never fails the request.
    /// </summary>
    private static string? SerializeActionArguments(IDictionary<string, object?> arguments)
    {
        if (arguments == null || arguments.Count == 0)
            return null;

        try
        {
            // Filter out non-serializable types
            var serializable = arguments
                .Where(kvp => kvp.Value != null && IsSerializable(kvp.Value.GetType()))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            if (serializable.Count == 0)
                return null;

            return JsonSerializer.Serialize(serializable, new JsonSerializerOptions
            {
                WriteIndented = false,
                MaxDepth = 5
            });
        }
        catch (Exception ex)
        {
            return $"[Serialization failed: {ex.Message}]";
        }
    }

    private static bool IsSerializable(Type type)
    {
        // Skip non-serializable types
        if (NonSerializableTypes.Contains(type))
            return false;

        // Skip types derived from non-serializable types
        foreach (var nonSerializableType in NonSerializableTypes)
        {
            // Matches derived and implementing types, e.g. a FileStream against Stream.
            if (nonSerializableType.IsAssignableFrom(type))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Errors win over slowness. At a 1000 ms threshold, a 200 taking 1500 ms is logged as "SLOW
    /// (&gt;1000ms)", while a 404 taking 1500 ms is logged with no slow note. Exactly 1000 ms is
    /// not slow.
    /// </summary>
    private void LogTimingResult(string method, string path, TimeSpan duration, int statusCode, int slowThreshold, string? error)
    {
        var ms = duration.TotalMilliseconds;

        // Error responses (4xx/5xx) and exceptions
        if (statusCode >= 400 || error != null)
        {
            Logger.LogApiTiming(method, path, duration, statusCode, error);
            return;
        }

        // Slow requests
        if (ms > slowThreshold)
        {
            Logger.LogApiTiming(method, path, duration, statusCode, $"SLOW (>{slowThreshold}ms)");
            return;
        }

        // Normal timing
        Logger.LogApiTiming(method, path, duration, statusCode, null);
    }
}
