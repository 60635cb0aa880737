using System.Collections.Concurrent;

namespace Brimevan.Rm.MobileHub.Service.Helpers
{
    /// <summary>
    /// Manages task cancellation by maintaining a registry of active tasks and their cancellation tokens
    /// </summary>
    public static class TaskCancellationManager
    {
        private static readonly ConcurrentDictionary<string, CancellationTokenSource> _activeTasks = new();

        /// <summary>
        /// Event fired when a task is cancelled
        /// </summary>
        public static event EventHandler<string>? TaskCancelled;

        /// <summary>
        /// Event fired when all tasks are cancelled
        /// </summary>
        public static event EventHandler? AllTasksCancelled;

        /// <summary>
        /// Gets or creates a cancellation token for a task
        /// </summary>
        /// <param name="taskId">Unique identifier for the task</param>
        /// <param name="originalToken">Original cancellation token from request</param>
        /// <returns>Linked cancellation token that will be cancelled if either the original token or this manager cancels it</returns>
        public static CancellationToken CreateLinkedToken(string taskId, CancellationToken originalToken)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                // With no id there is nothing to register, so the caller gets the request token
                // unchanged and the task cannot be cancelled through this manager.
                return originalToken;
            }

            var cts = CancellationTokenSource.CreateLinkedTokenSource(originalToken);
            // A second registration under the same id replaces the entry without cancelling or
            // disposing the earlier source, which then can no longer be cancelled here.
            _activeTasks[taskId] = cts;

            Logger.LogDebug($"Task registered for cancellation: {taskId}", "CreateLinkedToken");
            
            return cts.Token;
        }

        /// <summary>
        /// Registers a task for cancellation without creating a token
        /// </summary>
        /// <param name="taskId">Unique identifier for the task</param>
        /// <param name="cts">CancellationTokenSource to use for cancellation</param>
        public static void RegisterTask(string taskId, CancellationTokenSource cts)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            _activeTasks[taskId] = cts;
            Logger.LogDebug($"Task registered for cancellation: {taskId}", "RegisterTask");
        }

        /// <summary>
        /// Unregisters a task when it completes
        /// </summary>
        /// <param name="taskId">Task identifier</param>
        public static void UnregisterTask(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return;
            }

            // TryRemove makes completion and cancellation race-free: whichever of Unregister or
            // CancelTask removes the entry first owns and disposes the source.
            if (_activeTasks.TryRemove(taskId, out var cts))
            {
                cts.Dispose();
                Logger.LogDebug($"Task unregistered: {taskId}", "UnregisterTask");
            }
        }

        /// <summary>
        /// Cancels a specific task by ID
        /// </summary>
        /// <param name="taskId">Task identifier</param>
        /// <param name="forceReleaseConnections">If true, also releases database connections (interrupts running queries)</param>
        /// <returns>True if task was found and cancelled</returns>
        public static bool CancelTask(string taskId, bool forceReleaseConnections = true)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return false;
            }

            // Removing before cancelling means a concurrent CancelAllTasks, Unregister or second
            // CancelTask for the same id can only win once; the loser gets false and never
            // disposes the source twice.
            if (_activeTasks.TryRemove(taskId, out var cts))
            {
                try
                {
                    if (!cts.IsCancellationRequested)
                    {
                        cts.Cancel();
                        Logger.Log($"Task cancellation requested: {taskId}");
                        
                        // Fire activity monitor event
                        ActivityMonitor.TaskCancelled(taskId, "User requested cancellation");
                    
                        // If requested, also release database connections which will interrupt running queries
                        if (forceReleaseConnections)
                        {
                            // Clearing pools affects all connections, not only this task's, so
                            // other running queries may be interrupted too.
                            OleDbConnectionManager.ClearAllPools();
                        }
                    
                        TaskCancelled?.Invoke(null, taskId);
                    }
                    // Returns true even when the source was already cancelled (for example by the
                    // linked request token), so callers learn the id was registered, not that this
                    // call cancelled it.
                    return true;
                }
                catch (ObjectDisposedException)
                {
                    // Task was already disposed, that's fine
                    return false;
                }
                finally
                {
                    try
                    {
                        // Disposal runs on every path because the entry is already out of the
                        // dictionary and nothing else will reach this source again.
                        cts.Dispose();
                    }
                    catch { }
                }
            }

            return false;
        }

        /// <summary>
        /// Cancels all active tasks
        /// </summary>
        /// <param name="forceReleaseConnections">If true, also releases database connections (interrupts running queries)</param>
        /// <returns>Number of tasks cancelled</returns>
        public static int CancelAllTasks(bool forceReleaseConnections = true)
        {
            // Snapshot of the keys; tasks registered after this point are not cancelled by this
            // call.
            var taskIds = _activeTasks.Keys.ToList();
            int cancelled = 0;

            Logger.Log($"Cancelling all tasks ({taskIds.Count} active)...");

            foreach (var taskId in taskIds)
            {
                if (_activeTasks.TryRemove(taskId, out var cts))
                {
                    try
                    {
                        if (!cts.IsCancellationRequested)
                        {
                            cts.Cancel();
                            // Only sources not yet cancelled are counted, so the count, the pool
                            // clearing and the event all skip tasks already stopped by their
                            // request token.
                            cancelled++;
                            
                            // Fire activity monitor event
                            ActivityMonitor.TaskCancelled(taskId, "All tasks cancelled by user");
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // Task was already disposed, that's fine
                        continue;
                    }
                    finally
                    {
                        try
                        {
                            cts.Dispose();
                        }
                        catch { }
                    }
                }
            }

            // If requested, also release database connections which will interrupt running queries
            if (forceReleaseConnections && cancelled > 0)
            {
                Logger.Log("Force releasing database connections to interrupt running queries...");
                OleDbConnectionManager.ClearAllPools();
            }

            Logger.Log($"Cancelled {cancelled} task(s)");

            // Listeners are not notified when the call found nothing to cancel, e.g. an empty
            // registry returns 0 with no event.
            if (cancelled > 0)
            {
                AllTasksCancelled?.Invoke(null, EventArgs.Empty);
            }

            return cancelled;
        }

        /// <summary>
        /// Gets the count of active tasks
        /// </summary>
        public static int ActiveTaskCount => _activeTasks.Count;

        /// <summary>
        /// Gets all active task IDs
        /// </summary>
        public static IEnumerable<string> GetActiveTaskIds()
        {
            // A copy is returned so callers can enumerate while tasks register and unregister.
            return _activeTasks.Keys.ToList();
        }

        /// <summary>
        /// Checks if a task is registered and not cancelled
        /// </summary>
        public static bool IsTaskCancellable(string taskId)
        {
            if (string.IsNullOrEmpty(taskId))
            {
                return false;
            }

            // A registered source that was already cancelled through its linked request token
            // still reports true here.
            return _activeTasks.ContainsKey(taskId);
        }

        /// <summary>
        /// Clears all registered tasks (for cleanup/shutdown)
        /// </summary>
        public static void Reset()
        {
            // False skips the pool clearing during shutdown; the Clear afterwards drops any
            // entries registered while the cancel loop ran.
            CancelAllTasks(false);
            _activeTasks.Clear();
            Logger.Log("Task cancellation manager reset");
        }
    }
}
