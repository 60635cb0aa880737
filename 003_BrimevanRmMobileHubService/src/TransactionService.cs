using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service
{
    /// <summary>
    /// Service for handling transaction lookup operations.
    /// Provides paginated and complete transaction retrieval from shopfront databases.
    /// </summary>
    public class TransactionService
    {
        /// <summary>
        /// Lazy creation gives one shared instance, so the per-device request times are kept across
        /// all callers.
        /// </summary>
        private static readonly Lazy<TransactionService> _instance =
            new Lazy<TransactionService>(() => new TransactionService());

        /// <summary>
        /// Gets the singleton instance of the TransactionService.
        /// </summary>
        public static TransactionService Instance => _instance.Value;

        /// <summary>
        /// Minimum time between transaction requests per device (in milliseconds).
        /// </summary>
        private const int MinRequestIntervalMs = 500;

        /// <summary>
        /// Default number of records per page.
        /// </summary>
        private const int DefaultPageSize = 500;

        /// <summary>
        /// Maximum number of records per page.
        /// </summary>
        private const int MaxPageSize = 5000;

        /// <summary>
        /// Time of the last transaction request per device (UTC).
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastRequestByDevice =
            new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// Checks if a request should be rate limited based on device ID.
        /// </summary>
        public bool IsRateLimited(string deviceId)
        {
            if (_lastRequestByDevice.TryGetValue(deviceId, out var lastRequest))
            {
                // Compared against UTC so local clock shifts cannot shorten or stretch the
                // interval.
                if ((DateTime.UtcNow - lastRequest).TotalMilliseconds < MinRequestIntervalMs)
                {
                    return true;
                }
            }

            // A request that arrives inside the interval is rejected without updating the stored
            // time, so the window runs from the last accepted request. The check and the write are
            // separate steps, so two concurrent calls from one device can both pass.
            _lastRequestByDevice[deviceId] = DateTime.UtcNow;
            return false;
        }

        /// <summary>
        /// Gets customer transactions with pagination and filtering by transaction type.
        /// </summary>
        /// <param name="shopfrontId">The shopfront ID (database name)</param>
        /// <param name="deviceId">The device ID making the request (for tracking)</param>
        /// <param name="request">The transaction request parameters</param>
        /// <param name="cancellationToken">Cancellation token for the request</param>
        /// <returns>Transaction response with paginated data</returns>
        public TransactionResponse GetCustomerTransactionsAsync(
            string shopfrontId,
            string deviceId,
            TransactionRequest request,
            CancellationToken cancellationToken = default)
        {
            var response = new TransactionResponse
            {
                ShopfrontId = shopfrontId,
                CustomerId = request.CustomerId,
                TransactionType = request.TransactionType?.ToLowerInvariant(),
                SyncTimestamp = DateTime.Now
            };

            // Get shopfront name from config
            var shopfrontName = AppConfig.Instance.Shopfronts
                .FirstOrDefault(s => s.Id == shopfrontId)?.Name;
            // The name is null when the shopfront ID is not in config. In that case the task
            // description falls back to the ID.
            response.ShopfrontName = shopfrontName;

            // Validate page size
            var pageSize = request.PageSize <= 0 ? DefaultPageSize :
                          request.PageSize > MaxPageSize ? MaxPageSize : request.PageSize;

            // This value labels every lookup in the activity monitor.
            const string taskType = "TransactionLookup";

            // Start activity tracking
            string taskId = ActivityMonitor.TaskStarted(taskType,
                $"Device: {deviceId}, Shopfront: {shopfrontName ?? shopfrontId}, Customer: {request.CustomerId}, Type: {request.TransactionType ?? "all"}");

            // Create linked cancellation token
            CancellationToken linkedToken = TaskCancellationManager.CreateLinkedToken(taskId, cancellationToken);

            try
            {
                ActivityMonitor.TaskProgress(taskId, 10, "Fetching transactions");

                // Determine transaction type filter
                if (!string.IsNullOrWhiteSpace(request.TransactionType))
                {
                    // An unknown type returns a failure response listing the valid types instead
                    // of throwing. The task is unregistered and marked failed before returning.
                    if (!TransactionTypes.IsValid(request.TransactionType))
                    {
                        response.Success = false;
                        response.Message = $"Invalid transaction type: {request.TransactionType}. Valid types: {string.Join(", ", TransactionTypes.All)}";
                        TaskCancellationManager.UnregisterTask(taskId);
                        ActivityMonitor.TaskFailed(taskId, "Invalid transaction type");
                        return response;
                    }

                    // Get paginated transactions for specific type
                    var (transactionData, hasMore, nextCursor) = TransactionDbHelper.GetCustomerTransactionsPaginated(
                        shopfrontId,
                        request.CustomerId,
                        request.TransactionType.ToLowerInvariant(),
                        pageSize,
                        request.LastId,
                        linkedToken);

                    response.Data = transactionData;
                    response.HasMore = hasMore;
                    response.NextCursor = nextCursor;
                    // The count covers only the requested type's collection, matching the single
                    // page that was fetched.
                    response.Count = GetDataCount(transactionData, request.TransactionType.ToLowerInvariant());
                }
                else
                {
                    // No transaction type filter - return all transaction types without pagination
                    var transactionData = TransactionDbHelper.GetCustomerTransactionsAll(
                        shopfrontId,
                        request.CustomerId,
                        linkedToken);

                    response.Data = transactionData;
                    // NextCursor is null because there is no further page to request.
                    response.HasMore = false;
                    response.NextCursor = null;
                    // The unfiltered path is not paged, so HasMore is always false and the count
                    // sums every collection.
                    response.Count = GetTotalDataCount(transactionData);
                }

                // Check if cancellation was requested
                linkedToken.ThrowIfCancellationRequested();

                response.Success = true;
                response.Message = "Transactions retrieved successfully";

                ActivityMonitor.TaskProgress(taskId, 100, "Complete");
                TaskCancellationManager.UnregisterTask(taskId);
                ActivityMonitor.TaskCompleted(taskId, $"Retrieved {response.Count} transactions for customer {request.CustomerId}");

                return response;
            }
            catch (OperationCanceledException)
            {
                // The task is unregistered only while it is still registered. A task cancelled
                // through TaskCancellationManager may already have been removed, and reporting it
                // twice would duplicate the cancellation entry.
                if (TaskCancellationManager.IsTaskCancellable(taskId))
                {
                    TaskCancellationManager.UnregisterTask(taskId);
                    ActivityMonitor.TaskCancelled(taskId, $"Operation cancelled");
                }
                // Cancellation is rethrown rather than returned as a failed response, so the
                // caller sees it as an aborted request instead of an error message.
                throw;
            }
            catch (System.IO.FileNotFoundException ex)
            {
                Logger.LogError(ex, $"Database not found for shopfront {shopfrontId}");
                TaskCancellationManager.UnregisterTask(taskId);
                ActivityMonitor.TaskFailed(taskId, "Database not found");
                response.Success = false;
                response.Message = "Shopfront database not found";
                return response;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, $"Error retrieving transactions for customer {request.CustomerId}");
                TaskCancellationManager.UnregisterTask(taskId);
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                response.Success = false;
                response.Message = $"Error retrieving transactions: {ex.Message}";
                return response;
            }
        }

        /// <summary>
        /// Gets the count of records for a specific transaction type.
        /// </summary>
        private static int GetDataCount(TransactionData data, string transactionType)
        {
            if (data == null) return 0;

            // Keys must match the lowercased type. An unrecognised type counts as 0.
            return transactionType switch
            {
                TransactionTypes.Purchase => data.Purchases?.Count ?? 0,
                TransactionTypes.Credit => data.Credit?.Count ?? 0,
                TransactionTypes.Invoice => data.Invoices?.Count ?? 0,
                TransactionTypes.InvoicePayment => data.IvPay?.Count ?? 0,
                TransactionTypes.Layby => data.Laybys?.Count ?? 0,
                TransactionTypes.LaybyPayment => data.LbPay?.Count ?? 0,
                TransactionTypes.SpecialOrder => data.Cso?.Count ?? 0,
                TransactionTypes.SalesOrderQuote => data.SoQuote?.Count ?? 0,
                TransactionTypes.SalesOrderPayment => data.SoPay?.Count ?? 0,
                _ => 0
            };
        }

        /// <summary>
        /// Gets the total count of records across all transaction types.
        /// </summary>
        private static int GetTotalDataCount(TransactionData data)
        {
            if (data == null) return 0;

            // A null collection counts as zero, so a partly filled result still sums correctly.
            return (data.Purchases?.Count ?? 0) +
                   (data.Credit?.Count ?? 0) +
                   (data.Invoices?.Count ?? 0) +
                   (data.IvPay?.Count ?? 0) +
                   (data.Laybys?.Count ?? 0) +
                   (data.LbPay?.Count ?? 0) +
                   (data.Cso?.Count ?? 0) +
                   (data.SoQuote?.Count ?? 0) +
                   (data.SoPay?.Count ?? 0);
        }
    }
}
