/*
 * Keeps a process-wide count of running tasks, a stopwatch for the current busy period, a running
 * total of ended tasks and a rolling log of at most 100 task entries, and raises events so a UI
 * can follow them. A caller starts a task with TaskStarted and keeps the returned ID. It may then
 * report TaskProgress, and it ends the task with one of TaskCompleted, TaskFailed or
 * TaskCancelled. Each ending call decrements the counter, turns the task's Started and InProgress
 * log entries into the final status and appends a new finishing entry. Counters change through
 * Interlocked, while log entries sit in a concurrent queue and are edited in place.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Tracks mobile activity and task logging for UI indicators
/// Thread-safe implementation for concurrent device access
/// </summary>
public static class ActivityMonitor
{
    /// <summary>
    /// Number of tasks started but not yet ended; an ending call that would take it below zero
    /// forces it back to 0.
    /// </summary>
    private static int _activeTaskCount = 0;
    /// <summary>
    /// Runs from the moment the count goes from 0 to 1 until it drops back to 0, so ElapsedTime
    /// measures the current or most recent busy period rather than total uptime.
    /// </summary>
    private static readonly Stopwatch _activityTimer = new Stopwatch();
    /// <summary>
    /// Counts ended tasks of all three outcomes; only ResetStats sets it back to 0.
    /// </summary>
    private static int _totalTasksProcessed = 0;
    /// <summary>
    /// Oldest entry at the front; LogTask trims the queue to _maxHistorySize after every append.
    /// </summary>
    private static readonly ConcurrentQueue<TaskLogEntry> _taskHistory = new ConcurrentQueue<TaskLogEntry>();
    private static readonly int _maxHistorySize = 100;
    
    /// <summary>
    /// Raised with true when the first task starts, and with false when an ending call brings the
    /// count to 0 or when Reset runs.
    /// </summary>
    public static event EventHandler<bool>? ActivityChanged;
    public static event EventHandler<int>? TaskCountChanged;
    public static event EventHandler<ActivityStats>? StatsUpdated;
    /// <summary>
    /// Raised once per appended entry, including each finishing entry written through
    /// UpdateTaskEntry.
    /// </summary>
    public static event EventHandler<TaskLogEntry>? TaskLogged;
    
    public static int ActiveTaskCount => _activeTaskCount;
    public static bool IsBusy => _activeTaskCount > 0;
    public static TimeSpan ElapsedTime => _activityTimer.Elapsed;
    public static int TotalTasksProcessed => _totalTasksProcessed;
    
    /// <summary>
    /// Start tracking a new task
    /// </summary>
    /// <param name="taskName">Name/description of the task</param>
    /// <param name="details">Additional details (optional)</param>
    /// <returns>Task ID for tracking</returns>
    public static string TaskStarted(string? taskName = null, string? details = null)
    {
        // The ID is the first 8 hex characters of a new GUID string, e.g. "3f2a9c1e".
        var taskId = Guid.NewGuid().ToString().Substring(0, 8);
        // The value returned by the increment is used for the events below, so each caller reports
        // the count its own start produced even when other threads start tasks at the same moment.
        var taskCount = Interlocked.Increment(ref _activeTaskCount);
        
        var entry = new TaskLogEntry
        {
            TaskId = taskId,
            TaskName = taskName ?? $"Task-{taskId}",
            Status = TaskStatus.Started,
            StartTime = DateTime.UtcNow,
            Details = details
        };
        
        // TaskName is already set here, so this only fills empty Details, e.g. "Sync started." for
        // a task named Sync.
        NormalizeEntry(entry);
        LogTask(entry);
        TaskCountChanged?.Invoke(null, taskCount);
        
        // Only the call that moves the count from 0 to 1 restarts the stopwatch and reports the
        // monitor as busy.
        if (taskCount == 1)
        {
            _activityTimer.Restart();
            ActivityChanged?.Invoke(null, true);
        }
        
        NotifyStatsUpdated();
        Logger.LogDebug($"Task started: {entry.TaskName} (ID: {taskId})");
        return taskId;
    }
    
    /// <summary>
    /// Mark a task as completed
    /// </summary>
    public static void TaskCompleted(string? taskId = null, string? result = null)
    {
        // Every ending call adds to the total, whether or not its ID matches a started entry.
        Interlocked.Increment(ref _totalTasksProcessed);
        var newCount = Interlocked.Decrement(ref _activeTaskCount);
        
        // Ending a task when none are active, e.g. after Reset, decrements 0 to -1. The counter is
        // put back to 0 and 0 is reported, so the stopwatch stop and the not-busy event happen
        // again.
        if (newCount < 0)
        {
            Interlocked.Exchange(ref _activeTaskCount, 0);
            newCount = 0;
        }
        
        var entry = new TaskLogEntry
        {
            TaskId = taskId ?? "unknown",
            Status = TaskStatus.Completed,
            EndTime = DateTime.UtcNow,
            Details = result
        };
        // Writes the finishing entry, with TaskName taken from the task's Started entry, and
        // raises TaskLogged before the count and activity events below.
        UpdateTaskEntry(taskId, entry);
        TaskCountChanged?.Invoke(null, newCount);
        
        if (newCount == 0)
        {
            _activityTimer.Stop();
            ActivityChanged?.Invoke(null, false);
        }
        
        NotifyStatsUpdated();
        Logger.LogDebug($"Task completed: {taskId}");
    }
    
    /// <summary>
    /// Mark a task as failed
    /// </summary>
    public static void TaskFailed(string? taskId = null, string? error = null)
    {
        Interlocked.Increment(ref _totalTasksProcessed);
        var newCount = Interlocked.Decrement(ref _activeTaskCount);
        
        if (newCount < 0)
        {
            Interlocked.Exchange(ref _activeTaskCount, 0);
            newCount = 0;
        }
        
        var entry = new TaskLogEntry
        {
            TaskId = taskId ?? "unknown",
            Status = TaskStatus.Failed,
            EndTime = DateTime.UtcNow,
            Details = error
        };
        UpdateTaskEntry(taskId, entry);
        TaskCountChanged?.Invoke(null, newCount);
        
        if (newCount == 0)
        {
            _activityTimer.Stop();
            ActivityChanged?.Invoke(null, false);
        }
        
        NotifyStatsUpdated();
        Logger.LogError($"Task failed: {taskId} - {error}");
    }
    
    /// <summary>
    /// Mark a task as cancelled
    /// </summary>
    public static void TaskCancelled(string? taskId = null, string? reason = null)
    {
        Interlocked.Increment(ref _totalTasksProcessed);
        var newCount = Interlocked.Decrement(ref _activeTaskCount);
        
        if (newCount < 0)
        {
            Interlocked.Exchange(ref _activeTaskCount, 0);
            newCount = 0;
        }
        
        // Details default to "Task cancelled" when no reason is given, so on this path the text
        // replaces the Started entry's details and BuildDefaultDetails is not used.
        var entry = new TaskLogEntry
        {
            TaskId = taskId ?? "unknown",
            Status = TaskStatus.Cancelled,
            EndTime = DateTime.UtcNow,
            Details = reason ?? "Task cancelled"
        };
        UpdateTaskEntry(taskId, entry);
        TaskCountChanged?.Invoke(null, newCount);
        
        if (newCount == 0)
        {
            _activityTimer.Stop();
            ActivityChanged?.Invoke(null, false);
        }
        
        NotifyStatsUpdated();
        Logger.Log($"Task cancelled: {taskId} - {reason}");
    }
    
    /// <summary>
    /// Update task progress
    /// </summary>
    public static void TaskProgress(string taskId, int progressPercent, string? message = null)
    {
        // TaskName is left empty so NormalizeEntry copies it from the newest entry with this ID
        // that has a name, normally the Started entry.
        var entry = new TaskLogEntry
        {
            TaskId = taskId,
            Status = TaskStatus.InProgress,
            Progress = progressPercent,
            Details = string.IsNullOrWhiteSpace(message) ? null : message
        };
        NormalizeEntry(entry);
        // Each progress report adds its own entry rather than editing one, so calls at 10, 20 and
        // 30 percent leave three InProgress entries in the history.
        LogTask(entry);
        Logger.LogDebug($"Task progress: {taskId} - {progressPercent}% {message}");
    }
    
    /// <summary>
    /// Log a task entry
    /// </summary>
    private static void LogTask(TaskLogEntry entry)
    {
        // The append happens before trimming, so with 100 entries already held, one more enqueue
        // is followed by dropping the oldest.
        _taskHistory.Enqueue(entry);
        
        // Keep history size manageable
        while (_taskHistory.Count > _maxHistorySize)
        {
            _taskHistory.TryDequeue(out _);
        }
        
        TaskLogged?.Invoke(null, entry);
    }
    /// <summary>
    /// Finds the first entry for this ID that is still Started, marks it finished, and copies its
    /// name and details onto the new record; the ID's InProgress entries take the same status.
    /// </summary>
    private static void UpdateTaskEntry(string? taskId, TaskLogEntry update)
    {
        // Only a Started entry matches, so a second ending call for the same ID updates nothing
        // here. NormalizeEntry then still takes the name from the newest named entry for that ID.
        var existing = _taskHistory
            .FirstOrDefault(t => t.TaskId == taskId && t.Status == TaskStatus.Started);

        if (existing != null)
        {
            existing.EndTime = update.EndTime;
            existing.Status = update.Status;
            // Blank outcome text keeps the start details on the old entry, while non-blank text
            // replaces them, so the former Started entry shows the result, e.g. an error message.
            if (!string.IsNullOrWhiteSpace(update.Details))
            {
                existing.Details = update.Details;
            }
            
            update.TaskName = existing.TaskName;
            if (string.IsNullOrWhiteSpace(update.Details) && !string.IsNullOrWhiteSpace(existing.Details))
            {
                update.Details = existing.Details;
            }
        }

        // The task's progress entries end with it, so they no longer count as active.
        foreach (var progress in _taskHistory.Where(t => t.TaskId == taskId && t.Status == TaskStatus.InProgress))
            progress.Status = update.Status;

        // Runs after the name copy so a finishing entry with no text gets defaults built from that
        // name, e.g. "Sync completed.".
        NormalizeEntry(update);
        LogTask(update);
    }

    /// <summary>
    /// The name is filled first, from the newest entry with the same ID that has one or else
    /// "Task-" plus the ID, because the default details are built from it.
    /// </summary>
    private static void NormalizeEntry(TaskLogEntry entry, string? defaultDetails = null)
    {
        if (string.IsNullOrWhiteSpace(entry.TaskName))
        {
            var existing = _taskHistory.LastOrDefault(t => t.TaskId == entry.TaskId && !string.IsNullOrWhiteSpace(t.TaskName));
            entry.TaskName = existing?.TaskName ?? $"Task-{entry.TaskId}";
        }

        if (string.IsNullOrWhiteSpace(entry.Details))
        {
            entry.Details = defaultDetails ?? BuildDefaultDetails(entry);
        }
    }

    /// <summary>
    /// Example: an InProgress entry for Sync with Progress 40 gives "Sync 40% complete."; with
    /// Progress 0 it gives "Sync in progress.".
    /// </summary>
    private static string BuildDefaultDetails(TaskLogEntry entry) =>
        entry.Status switch
        {
            TaskStatus.Started => $"{entry.TaskName} started.",
            TaskStatus.InProgress => entry.Progress > 0
                ? $"{entry.TaskName} {entry.Progress}% complete."
                : $"{entry.TaskName} in progress.",
            TaskStatus.Completed => $"{entry.TaskName} completed.",
            TaskStatus.Failed => $"{entry.TaskName} failed.",
            TaskStatus.Cancelled => $"{entry.TaskName} cancelled.",
            _ => $"{entry.TaskName} updated."
        };
    
    /// <summary>
    /// Get recent task history
    /// </summary>
    public static IEnumerable<TaskLogEntry> GetTaskHistory(int count = 50)
    {
        // TakeLast keeps the newest count entries and Reverse puts the newest first; a count of 0
        // or less yields nothing, and a count above the history size yields all of it.
        return _taskHistory.TakeLast(count).Reverse();
    }
    
    /// <summary>
    /// Get active tasks (not yet completed)
    /// </summary>
    public static IEnumerable<TaskLogEntry> GetActiveTasks()
    {
        // Because UpdateTaskEntry changes the Started and InProgress entries' status, finished
        // tasks drop out here.
        return _taskHistory.Where(t => t.Status == TaskStatus.Started || t.Status == TaskStatus.InProgress);
    }
    
    /// <summary>
    /// Reset the activity monitor
    /// </summary>
    public static void Reset()
    {
        // Clears the counter and stopwatch but leaves the history and total, so Started entries of
        // tasks still running stay listed by GetActiveTasks.
        Interlocked.Exchange(ref _activeTaskCount, 0);
        _activityTimer.Reset();
        TaskCountChanged?.Invoke(null, 0);
        ActivityChanged?.Invoke(null, false);
        NotifyStatsUpdated();
        Logger.Log("Activity monitor reset");
    }
    
    /// <summary>
    /// Reset totals but keep current timer/task count
    /// </summary>
    public static void ResetStats()
    {
        // Leaves the active count and stopwatch alone, so running tasks vanish from GetActiveTasks
        // while IsBusy stays true. Their later ending calls find no Started entry.
        Interlocked.Exchange(ref _totalTasksProcessed, 0);
        _taskHistory.Clear();
        NotifyStatsUpdated();
    }
    
    /// <summary>
    /// Raise StatsUpdated with the current statistics
    /// </summary>
    private static void NotifyStatsUpdated()
    {
        // Builds the same snapshot as GetStats; each event gets a new object, so handlers can keep
        // it.
        StatsUpdated?.Invoke(null, new ActivityStats
        {
            ActiveTasks = _activeTaskCount,
            TotalProcessed = _totalTasksProcessed,
            ElapsedTime = _activityTimer.Elapsed,
            IsBusy = _activeTaskCount > 0
        });
    }
    
    public static ActivityStats GetStats()
    {
        return new ActivityStats
        {
            ActiveTasks = _activeTaskCount,
            TotalProcessed = _totalTasksProcessed,
            ElapsedTime = _activityTimer.Elapsed,
            IsBusy = _activeTaskCount > 0
        };
    }
}

/// <summary>
/// Represents a task log entry
/// </summary>
public class TaskLogEntry
{
    public string TaskId { get; set; } = "";
    public string TaskName { get; set; } = "";
    public TaskStatus Status { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public int Progress { get; set; } // 0-100
    public string? Details { get; set; }
    
    /// <summary>
    /// Null until EndTime is set. For a Started entry, UpdateTaskEntry sets EndTime when the task
    /// ends, which gives the run time measured from StartTime.
    /// </summary>
    public TimeSpan? Duration => EndTime.HasValue ? EndTime.Value - StartTime : null;
}

/// <summary>
/// Activity statistics
/// </summary>
public class ActivityStats
{
    public int ActiveTasks { get; init; }
    public int TotalProcessed { get; init; }
    public TimeSpan ElapsedTime { get; init; }
    public bool IsBusy { get; init; }
}
