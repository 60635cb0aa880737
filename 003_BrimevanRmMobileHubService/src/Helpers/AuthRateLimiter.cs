using System;
using System.Collections.Concurrent;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

// ==========================================
// AUTH RATE LIMITER
// Per-operation, per-client brute-force defence. After MaxFailures within
// FailureWindow, the source is locked out for LockoutDuration.
// Successful requests reset the counter.
// ==========================================

/// <summary>
/// Lightweight in-memory IP-based auth failure tracker.
/// </summary>
public static class AuthRateLimiter
{
    /// <summary>
    /// The fifth failure within a window starts a 15-minute block.
    /// </summary>
    private const int MaxFailures = 5;
    private static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

    private sealed class Entry
    {
        public int Count;
        public DateTime WindowStart;
        public DateTime? BlockedUntil;
    }

    private static readonly ConcurrentDictionary<string, Entry> _entries = new();

    /// <summary>
    /// Returns true if the source is currently locked out.
    /// </summary>
    public static bool IsBlocked(string operation, string? clientKey, out int retryAfterSeconds)
    {
        retryAfterSeconds = 0;
        var entry = GetEntry(operation, clientKey);
        // Locks the per-key entry so concurrent requests from one client update it consistently.
        lock (entry)
        {
            if (entry.BlockedUntil is { } until)
            {
                var remaining = until - DateTime.UtcNow;
                if (remaining > TimeSpan.Zero)
                {
                    // Rounds up to at least 1 so a block with under a second left never reports a
                    // retry-after of 0.
                    retryAfterSeconds = Math.Max(1, (int)remaining.TotalSeconds);
                    return true;
                }
                // A block that has expired is cleared here, when it is next checked; the failure
                // count restarts from zero.
                entry.BlockedUntil = null;
                entry.Count = 0;
            }
            return false;
        }
    }

    /// <summary>
    /// Record a failed attempt; trips the lockout when threshold reached.
    /// </summary>
    public static void RecordFailure(string operation, string? clientKey)
    {
        var entry = GetEntry(operation, clientKey);
        lock (entry)
        {
            var now = DateTime.UtcNow;
            // Once more than 5 minutes have passed since the window started, the count restarts;
            // failures spread out further than that never trip the block.
            if (now - entry.WindowStart > FailureWindow)
            {
                entry.WindowStart = now;
                entry.Count = 0;
            }
            entry.Count++;
            if (entry.Count >= MaxFailures)
            {
                // Every later failure while blocked moves the block end out again.
                entry.BlockedUntil = now + LockoutDuration;
                Logger.LogWarning($"Rate limit tripped for '{operation}' from {clientKey ?? "unknown"}: {entry.Count} failures, locked out for {LockoutDuration.TotalMinutes:0} minutes");
            }
        }
    }

    /// <summary>
    /// Record a successful attempt; clears the failure counter.
    /// </summary>
    public static void RecordSuccess(string operation, string? clientKey)
    {
        // Removes the whole entry; a thread still holding the old entry can update it after it has
        // been dropped from the dictionary.
        _entries.TryRemove(BuildKey(operation, clientKey), out _);
    }

    /// <summary>
    /// Reset all entries.
    /// </summary>
    public static void Reset() => _entries.Clear();

    /// <summary>
    /// Even a plain IsBlocked check adds an entry for a new key; entries are removed only on
    /// success or Reset.
    /// </summary>
    private static Entry GetEntry(string operation, string? clientKey) =>
        _entries.GetOrAdd(BuildKey(operation, clientKey), _ => new Entry { WindowStart = DateTime.UtcNow });

    /// <summary>
    /// All callers with no client key share one "unknown" bucket, so they are blocked together.
    /// </summary>
    private static string BuildKey(string operation, string? clientKey) =>
        $"{operation}:{clientKey ?? "unknown"}";
}
