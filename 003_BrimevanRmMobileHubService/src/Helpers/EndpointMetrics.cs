/*
 * Keeps request statistics per endpoint in one process-wide dictionary. RecordRequest creates an
 * EndpointStats the first time an endpoint appears and passes each sample to it. GetStats,
 * GetAllStats and GetSummary read those same shared instances, and Reset and ResetEndpoint remove
 * them. Each EndpointStats guards its own counters with a private lock.
 */
using System.Collections.Concurrent;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

public static class EndpointMetrics
{
    private static readonly ConcurrentDictionary<string, EndpointStats> _metrics = new();

    public static void RecordRequest(string endpoint, TimeSpan duration, int statusCode, bool isError)
    {
        // Under contention the factory may run twice, but GetOrAdd stores a single instance, so
        // every caller records into the same stats.
        EndpointStats stats = _metrics.GetOrAdd(endpoint, _ => new EndpointStats { Endpoint = endpoint });
        stats.Record(duration, statusCode, isError);
    }

    public static EndpointStats? GetStats(string endpoint)
    {
        return _metrics.TryGetValue(endpoint, out EndpointStats? stats) ? stats : null;
    }

    public static IEnumerable<EndpointStats> GetAllStats()
    {
        // The sequence is built from the live values only when it is enumerated. Endpoints come
        // out busiest first.
        return _metrics.Values.OrderByDescending(s => s.TotalRequests);
    }

    public static void Reset()
    {
        _metrics.Clear();
    }

    public static void ResetEndpoint(string endpoint)
    {
        _metrics.TryRemove(endpoint, out _);
    }

    public static EndpointSummary GetSummary()
    {
        // The values are copied to a list once, so each figure below is computed over the same set
        // of endpoints. The overall average is an unweighted mean of per-endpoint averages: 10 ms
        // over 99 requests and 100 ms over 1 request gives 55 ms.
        var allStats = _metrics.Values.ToList();
        return new EndpointSummary
        {
            TotalEndpoints = allStats.Count,
            TotalRequests = allStats.Sum(s => s.TotalRequests),
            TotalErrors = allStats.Sum(s => s.ErrorCount),
            AverageResponseTimeMs = allStats.Any() ? allStats.Average(s => s.AverageResponseTimeMs) : 0,
            SlowestEndpoint = allStats.OrderByDescending(s => s.AverageResponseTimeMs).FirstOrDefault()?.Endpoint,
            MostErrorsEndpoint = allStats.OrderByDescending(s => s.ErrorCount).FirstOrDefault()?.Endpoint
        };
    }
}

public class EndpointStats
{
    private readonly object _lock = new();
    private readonly List<double> _responseTimes = new();
    private readonly Dictionary<int, int> _statusCodes = new();

    public string Endpoint { get; init; } = "";
    public int TotalRequests { get; private set; }
    public int SuccessCount { get; private set; }
    public int ErrorCount { get; private set; }
    /// <summary>
    /// This starts at double.MaxValue so that the first sample always replaces it. It keeps that
    /// value until Record runs.
    /// </summary>
    public double MinResponseTimeMs { get; private set; } = double.MaxValue;
    public double MaxResponseTimeMs { get; private set; }
    public double AverageResponseTimeMs { get { lock (_lock) return _responseTimes.Any() ? _responseTimes.Average() : 0; } }
    public double LastResponseTimeMs { get; private set; }
    public DateTime? LastRequestTime { get; private set; }
    public DateTime? LastErrorTime { get; private set; }
    public string? LastError { get; private set; }

    public void Record(TimeSpan duration, int statusCode, bool isError, string? errorMessage = null)
    {
        lock (_lock)
        {
            TotalRequests++;
            double durationMs = duration.TotalMilliseconds;
            LastResponseTimeMs = durationMs;
            LastRequestTime = DateTime.UtcNow;

            _responseTimes.Add(durationMs);
            // Only the latest 1000 durations are kept. The average and percentiles cover that
            // window, while TotalRequests, min and max cover every call.
            if (_responseTimes.Count > 1000)
                _responseTimes.RemoveAt(0);

            if (durationMs < MinResponseTimeMs) MinResponseTimeMs = durationMs;
            if (durationMs > MaxResponseTimeMs) MaxResponseTimeMs = durationMs;

            _statusCodes.TryGetValue(statusCode, out int count);
            _statusCodes[statusCode] = count + 1;

            if (isError)
            {
                ErrorCount++;
                LastErrorTime = DateTime.UtcNow;
                LastError = errorMessage;
            }
            else
            {
                SuccessCount++;
            }
        }
    }

    public Dictionary<int, int> GetStatusCodeBreakdown()
    {
        lock (_lock)
        {
            return new Dictionary<int, int>(_statusCodes);
        }
    }

    public double GetPercentile(int percentile)
    {
        lock (_lock)
        {
            if (!_responseTimes.Any()) return 0;
            var sorted = _responseTimes.OrderBy(x => x).ToList();
            // Uses the nearest rank. With 10 samples, p90 gives ceil(9)-1 = 8, the ninth smallest.
            // p0 gives -1, which Math.Max clamps to 0.
            int index = (int)Math.Ceiling(percentile / 100.0 * sorted.Count) - 1;
            return sorted[Math.Max(0, index)];
        }
    }
}

public class EndpointSummary
{
    public int TotalEndpoints { get; init; }
    public int TotalRequests { get; init; }
    public int TotalErrors { get; init; }
    public double AverageResponseTimeMs { get; init; }
    public string? SlowestEndpoint { get; init; }
    public string? MostErrorsEndpoint { get; init; }
    /// <summary>
    /// This is a percentage: 5 errors in 200 requests gives 2.5. With zero requests it returns 0
    /// instead of dividing.
    /// </summary>
    public double ErrorRate => TotalRequests > 0 ? (double)TotalErrors / TotalRequests * 100 : 0;
}
