/*
 * Serves a mobile device's customer requests for one shopfront: paged or delta lookup, batch
 * update and batch create. Each operation resolves the shopfront name from AppConfig, registers a
 * task with ActivityMonitor, and delegates the database work to CustomerDbHelper. It then folds
 * the helper's counts into a response with a summary message. Lookup also links the caller's token
 * through TaskCancellationManager and appends global values from StockDbHelper. A single shared
 * instance holds a per-device timestamp map used by IsRateLimited, which callers check before
 * dispatching work.
 */
using System.Collections.Concurrent;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;

namespace Brimevan.Rm.MobileHub.Service;

public class CustomerService
{
    /// <summary>
    /// Lazy creates the one instance on first access of Instance, so every caller shares the same
    /// rate-limit dictionary.
    /// </summary>
    private static readonly Lazy<CustomerService> _instance = new(() => new CustomerService());
    public static CustomerService Instance => _instance.Value;

    private const int MinRequestIntervalMs = 500;
    private const int MaxPageSize = 10000;
    private const int DefaultPageSize = 5000;
    /// <summary>
    /// Holds the UTC time of each device's last accepted request. Rejected requests do not touch
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastRequestByDevice = new();

    // ========== RATE LIMITING ==========

    public bool IsRateLimited(string deviceId)
    {
        // A device is limited when its last accepted request was under 500 ms ago. For example, a
        // request accepted at t=0 means a call at t=300 returns true and a call at t=600 returns
        // false. The window counts from the last accepted request, not the last attempt.
        if (_lastRequestByDevice.TryGetValue(deviceId, out var lastRequest))
        {
            var timeSince = DateTime.UtcNow - lastRequest;
            if (timeSince.TotalMilliseconds < MinRequestIntervalMs)
                return true;
        }
        // Reached for a first request or one outside the window. The new time is recorded here, so
        // this call itself opens the next window.
        _lastRequestByDevice[deviceId] = DateTime.UtcNow;
        return false;
    }

    // ========== LOOKUP ==========

    public CustomerLookupResponse GetCustomersAsync(
        string shopfrontId,
        string deviceId,
        CustomerLookupRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new CustomerLookupResponse
        {
            ShopfrontId = shopfrontId,
            SyncTimestamp = DateTime.Now
        };

        // An unknown shopfront id leaves ShopfrontName null, and log and activity text fall back
        // to the raw id.
        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
        response.ShopfrontName = shopfront?.Name;

        // Clamp caps requests above MaxPageSize, so 20000 becomes 10000. A zero or negative size
        // is replaced with DefaultPageSize, so 0 or -3 becomes 5000 rather than the clamp's 1.
        int actualPageSize = Math.Clamp(request.PageSize, 1, MaxPageSize);
        if (request.PageSize <= 0) actualPageSize = DefaultPageSize;

        DateTime? effectiveDeltaTimestamp = request.LastSyncTimestamp;
        bool isDeltaSync = effectiveDeltaTimestamp.HasValue;
        // A LastSyncTimestamp more than five minutes ahead of local time is discarded, turning the
        // request into a full sync.
        if (effectiveDeltaTimestamp.HasValue && effectiveDeltaTimestamp.Value > DateTime.Now.AddMinutes(5))
        {
            effectiveDeltaTimestamp = null;
            isDeltaSync = false;
        }

        response.IsDeltaSync = isDeltaSync;

        string taskName = "CustomerLookup";
        string correlationId = ActivityMonitor.TaskStarted(taskName, $"Device: {deviceId}, Shopfront: {shopfront?.Name ?? shopfrontId}, Mode: {(isDeltaSync ? "Delta" : "Full")}");
        // The linked token ends the database calls when either the caller cancels or the
        // correlation id is cancelled through TaskCancellationManager.
        var linkedToken = TaskCancellationManager.CreateLinkedToken(correlationId, cancellationToken);

        try
        {
            int totalItems;
            List<CustomerItem> items;

            // A delta sync returns every change since the timestamp in one response, so paging
            // fields report a single page and no cursor.
            if (isDeltaSync && effectiveDeltaTimestamp.HasValue)
            {
                (totalItems, items) = CustomerDbHelper.GetCustomerDeltaSyncAsync(
                    shopfrontId, effectiveDeltaTimestamp.Value, request.IncludeAddresses, linkedToken);
                response.TotalItems = totalItems;
                response.TotalPages = 1;
                response.HasMore = false;
                response.LastCustomerId = null;
            }
            else
            {
                (totalItems, items) = CustomerDbHelper.GetCustomerFullSyncAsync(
                    shopfrontId, request.AfterCustomerId, actualPageSize, request.IncludeAddresses, linkedToken);
                response.TotalItems = totalItems;
                // Ceiling of total over page size gives the page count. For example, 12001
                // customers at 5000 per page gives 3 pages.
                response.TotalPages = (int)Math.Ceiling((double)totalItems / actualPageSize);
                // The last row's CustomerId is the cursor a caller sends back as AfterCustomerId
                // to get the following page.
                response.LastCustomerId = items.Count > 0 ? items[items.Count - 1].CustomerId : null;
                // More is assumed whenever the page came back full. A final page holding exactly
                // actualPageSize rows therefore also reports HasMore, and the next call returns
                // zero items.
                response.HasMore = items.Count == actualPageSize;
            }

            linkedToken.ThrowIfCancellationRequested();

            response.ItemCount = items.Count;

            // Fetched after the customer rows and the cancellation check, so a cancelled lookup
            // skips this query.
            var (stock1, stock2, customer1, customer2, customer3) = StockDbHelper.GetGlobalSysInfoAsync(shopfrontId, linkedToken);
            response.Stock1 = stock1;
            response.Stock2 = stock2;
            response.Customer1 = customer1;
            response.Customer2 = customer2;
            response.Customer3 = customer3;

            response.Items = items;
            response.Success = true;
            response.Message = items.Count == 0
                ? (isDeltaSync ? "No changes since last sync" : "No customers found")
                : $"Retrieved {items.Count} customers";

            // The task is unregistered before being reported complete, and only on the success
            // path. The catch blocks handle their own cleanup.
            TaskCancellationManager.UnregisterTask(correlationId);
            ActivityMonitor.TaskCompleted(correlationId, $"{items.Count}/{totalItems} customers ({(isDeltaSync ? "delta" : "full")})");
            Logger.Log($"Customer lookup: {shopfront?.Name ?? shopfrontId} - {items.Count}/{totalItems} customers ({(isDeltaSync ? "delta" : "full")})");
        }
        catch (OperationCanceledException)
        {
            // Cleanup runs only while the manager still reports the task as cancellable. The
            // exception is rethrown in both cases.
            if (TaskCancellationManager.IsTaskCancellable(correlationId))
            {
                TaskCancellationManager.UnregisterTask(correlationId);
                ActivityMonitor.TaskCancelled(correlationId, "Operation cancelled");
            }
            throw;
        }
        catch (Exception ex)
        {
            TaskCancellationManager.UnregisterTask(correlationId);
            ActivityMonitor.TaskFailed(correlationId, ex.Message);
            throw;
        }

        return response;
    }

    // ========== UPDATE ==========

    public CustomerUpdateResponse UpdateCustomersAsync(
        string shopfrontId,
        string deviceId,
        CustomerUpdateRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new CustomerUpdateResponse();

        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);

        // The address total is used only in the activity description.
        int totalAddresses = request.Items
            .Where(i => i.Addresses != null)
            .SelectMany(i => i.Addresses!)
            .Count();

        string taskName = "CustomerUpdate";
        string correlationId = ActivityMonitor.TaskStarted(taskName, $"Device: {deviceId}, Shopfront: {shopfront?.Name ?? shopfrontId}, Items: {request.Items.Count}, Addresses: {totalAddresses}");

        try
        {
            // Each request item is flattened into a positional tuple. Its field order is what
            // CustomerDbHelper.UpdateCustomersAsync receives.
            var items = request.Items.Select(i => (
                i.CustomerId, i.Surname, i.GivenNames, i.Grade, i.Company, i.Position, i.Salutation,
                i.Status, i.Abn, i.Addr1, i.Addr2, i.Addr3, i.Suburb, i.State,
                i.Postcode, i.Country, i.Phone, i.Fax, i.Mobile, i.Email, i.Account,
                i.OpenedId, i.OwnerId, i.FromEOM, i.Days, i.Limit, i.Overseas, i.DefaultDeliveryAddress,
                i.DocumentDeliveryType, i.Notes, i.Comments, i.Custom1, i.Custom2, i.Inactive, i.DateModified
            )).ToList();

            // The caller's token is passed directly here. This operation is not registered with
            // TaskCancellationManager.
            var (updated, missing, skipped) = CustomerDbHelper.UpdateCustomersAsync(shopfrontId, items, cancellationToken);

            response.Updated = updated;
            response.Missing = missing;
            response.Skipped = skipped;

            // Update addresses
            var addresses = request.Items
                .Where(i => i.Addresses != null && i.Addresses.Count > 0)
                .SelectMany(i => i.Addresses!.Select(a => (
                    a.AddressId,
                    CustomerId: a.CustomerId > 0 ? a.CustomerId : i.CustomerId,
                    a.AddressNumber, a.Addr1, a.Addr2, a.Addr3, a.Suburb, a.State, a.Postcode,
                    a.Country, a.Phone, a.Fax, a.Mobile, a.Email
                )))
                .ToList();

            // Each address collected above uses its own CustomerId when positive, otherwise the
            // parent item's. The address update runs only when at least one address was supplied;
            // otherwise both address counts keep their initial values.
            if (addresses.Count > 0)
            {
                var (addrUpdated, addrMissing) = CustomerDbHelper.UpdateCustomerAddressesAsync(shopfrontId, addresses, cancellationToken);
                response.AddressesUpdated = addrUpdated;
                response.AddressesMissing = addrMissing;
            }

            response.Success = true;
            // Only non-zero counts are appended. For example, 3 updated and 1 missing gives
            // "Updated 3 customers, 1 not found".
            var messageParts = new List<string> { $"Updated {updated} customers" };
            if (missing > 0) messageParts.Add($"{missing} not found");
            if (skipped > 0) messageParts.Add($"{skipped} skipped");
            if (response.AddressesUpdated > 0) messageParts.Add($"{response.AddressesUpdated} addresses updated");
            if (response.AddressesMissing > 0) messageParts.Add($"{response.AddressesMissing} addresses not found");
            response.Message = string.Join(", ", messageParts);

            ActivityMonitor.TaskCompleted(correlationId, response.Message);
            Logger.Log($"Customer update: {shopfront?.Name ?? shopfrontId} - {response.Message}");
        }
        catch (Exception ex)
        {
            ActivityMonitor.TaskFailed(correlationId, ex.Message);
            throw;
        }

        return response;
    }

    // ========== CREATE ==========

    public CustomerCreateResponse CreateCustomersAsync(
        string shopfrontId,
        string deviceId,
        CustomerCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = new CustomerCreateResponse();

        var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);

        int totalAddresses = request.Items
            .Where(i => i.Addresses != null)
            .SelectMany(i => i.Addresses!)
            .Count();

        string taskName = "CustomerCreate";
        string correlationId = ActivityMonitor.TaskStarted(taskName, $"Device: {deviceId}, Shopfront: {shopfront?.Name ?? shopfrontId}, Items: {request.Items.Count}, Addresses: {totalAddresses}");

        try
        {
            // The tuple field order here must match what CustomerDbHelper.CreateCustomersAsync
            // reads.
            var items = request.Items.Select(i => (
                i.CustomerId,
                i.Barcode, i.Surname, i.GivenNames, i.Grade, i.Company, i.Position,
                i.Salutation, i.Status, i.Abn, i.Notes, i.Comments, i.Custom1, i.Custom2,
                i.Inactive, i.Addr1, i.Addr2, i.Addr3, i.Suburb, i.State, i.Postcode,
                i.Country, i.Phone, i.Fax, i.Mobile, i.Email, i.Account,
                i.OpenedId, i.OwnerId, i.FromEOM, i.Days, i.Limit, i.Overseas,
                i.DefaultDeliveryAddress, i.DocumentDeliveryType
            )).ToList();

            // customerIds holds ids only for created rows. failureDetails carries the request
            // index of each failed item.
            var (created, failed, customerIds, failureDetails) = CustomerDbHelper.CreateCustomersAsync(shopfrontId, items, cancellationToken);

            response.Created = created;
            response.Failed = failed;
            response.CustomerIds = customerIds;

            // Build per-item results by iterating over request order and correlating.
            // We track which items succeeded/failed using the order across both lists.
            for (int i = 0; i < request.Items.Count; i++)
            {
                var reqItem = request.Items[i];
                // The label shown for each result is the barcode, else the surname, else a
                // one-based "Item n".
                string identifier = !string.IsNullOrWhiteSpace(reqItem.Barcode) ? reqItem.Barcode
                    : !string.IsNullOrWhiteSpace(reqItem.Surname) ? reqItem.Surname
                    : $"Item {i + 1}";

                // With no match, FirstOrDefault yields the default tuple: index 0 with null
                // identifier and reason.
                var failure = failureDetails.FirstOrDefault(f => f.ItemIndex == i);
                // The default tuple is told apart from a real entry by checking for a non-zero
                // index or a non-null field.
                if (failure.ItemIndex != 0 || failure.CustomerIdentifier != null || failure.Reason != null)
                {
                    response.Results.Add(new CustomerCreateResult
                    {
                        ItemIndex = i,
                        CustomerIdentifier = identifier,
                        Success = false,
                        CustomerId = null,
                        FailureReason = failure.Reason
                    });
                }
                else
                {
                    // The position in customerIds is the request index minus the failures before
                    // it. For example, with a failure at index 1, item 3 maps to customerIds[2].
                    // This relies on ids coming back in request order.
                    int createdIndex = i - failureDetails.Count(f => f.ItemIndex < i);
                    // An index beyond the returned ids gives a successful result with a null
                    // CustomerId.
                    var newId = createdIndex < customerIds.Count ? (int?)customerIds[createdIndex] : null;
                    response.Results.Add(new CustomerCreateResult
                    {
                        ItemIndex = i,
                        CustomerIdentifier = identifier,
                        Success = true,
                        CustomerId = newId,
                        FailureReason = null
                    });
                }
            }

            // Build failure details list
            response.FailureDetails = failureDetails.Select(f => new CustomerCreateFailure
            {
                ItemIndex = f.ItemIndex,
                CustomerIdentifier = f.CustomerIdentifier,
                Reason = f.Reason
            }).ToList();

            if (customerIds.Count > 0)
            {
                var addresses = new List<(int?, int, int?, string?, string?, string?, string?, string?, string?, string?, string?, string?, string?, string?)>();
                // Only items with a known new id get their addresses created. Addresses on failed
                // items are dropped.
                var successfulItems = response.Results.Where(r => r.Success && r.CustomerId.HasValue).ToList();
                foreach (var result in successfulItems)
                {
                    var reqItem = request.Items[result.ItemIndex];
                    int newId = result.CustomerId!.Value;
                    if (reqItem.Addresses != null && reqItem.Addresses.Count > 0)
                    {
                        foreach (var a in reqItem.Addresses)
                        {
                            // Every address is attached to the newly created id, whatever
                            // CustomerId the request supplied for it.
                            addresses.Add((a.AddressId, newId, a.AddressNumber, a.Addr1, a.Addr2, a.Addr3, a.Suburb, a.State, a.Postcode, a.Country, a.Phone, a.Fax, a.Mobile, a.Email));
                        }
                    }
                }

                if (addresses.Count > 0)
                {
                    // Addresses are created only after the customers, because they need the new
                    // ids. Their count feeds the message below.
                    response.AddressesCreated = CustomerDbHelper.CreateCustomerAddressesAsync(shopfrontId, addresses, cancellationToken);
                }
            }

            response.Success = true;
            // The message is built the same way as for updates. For example, "Created 4 customers,
            // 1 failed, 2 addresses created".
            var messageParts = new List<string> { $"Created {created} customers" };
            if (failed > 0) messageParts.Add($"{failed} failed");
            if (response.AddressesCreated > 0) messageParts.Add($"{response.AddressesCreated} addresses created");
            response.Message = string.Join(", ", messageParts);

            ActivityMonitor.TaskCompleted(correlationId, response.Message);
            Logger.Log($"Customer create: {shopfront?.Name ?? shopfrontId} - {response.Message}");
        }
        catch (Exception ex)
        {
            ActivityMonitor.TaskFailed(correlationId, ex.Message);
            throw;
        }

        return response;
    }
}
