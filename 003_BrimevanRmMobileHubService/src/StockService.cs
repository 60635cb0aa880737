/*
 * Serves a mobile client's stock operations for configured shopfronts: paged full or delta stock
 * lookup with signed picture URLs, field updates, JPEG picture upload with thumbnail generation,
 * stocktake audit lookup and commit, and JSON stocktake backups on local disk. Database work goes
 * to StockDbHelper and image work to ImageSharp. Each public operation resolves its shopfront from
 * AppConfig, wraps its work in an ActivityMonitor task that ends as completed or failed, and logs
 * the outcome. One shared instance is reached through Instance, and its only mutable instance
 * state is the per-device request-time table read by IsRateLimited. Backup files for every
 * shopfront share one directory and are told apart only by the shopfront name inside each file
 * name; backups past a fixed age are removed once, when the type is first used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;


namespace Brimevan.Rm.MobileHub.Service
{
    public class StockService
    {
        #region Singleton

        /// <summary>
        /// Lazy with the default mode builds the instance once, even when several threads read
        /// Instance at the same moment.
        /// </summary>
        private static readonly Lazy<StockService> _instance = new(() => new StockService());
        public static StockService Instance => _instance.Value;

        /// <summary>
        /// The static constructor runs once per process, before the first use of Instance or any
        /// static member, so the backup purge runs exactly once and never blocks later requests.
        /// </summary>
        static StockService()
        {
            CleanupOldStocktakeBackups(TimeSpan.FromDays(90));
        }

        #endregion

        #region Rate Limiting

        /// <summary>
        /// Maps a device id to the UTC time of its last accepted request. Entries are added and
        /// overwritten but never removed, so the table holds one entry for each distinct device
        /// seen.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastRequestByDevice = new();
        private const int MinRequestIntervalMs = 500;
        /// <summary>
        /// Upper bound for a requested page size. DefaultPageSize is used instead when the client
        /// sends zero or a negative value.
        /// </summary>
        private const int MaxPageSize = 10000;
        private const int DefaultPageSize = 5000;

        public bool IsRateLimited(string deviceId)
        {
            // The lock makes the read-compare-write sequence atomic, so two requests from one
            // device that arrive together cannot both pass. The dictionary's own thread safety
            // covers only single operations.
            lock (_lastRequestByDevice)
            {
                if (_lastRequestByDevice.TryGetValue(deviceId, out var lastRequest))
                {
                    if ((DateTime.UtcNow - lastRequest).TotalMilliseconds < MinRequestIntervalMs)
                    {
                        return true;
                    }
                }
                // Only accepted requests move the timestamp, so the 500 ms window counts from the
                // last request that passed. Example: accepted at 0 ms, a call at 300 ms is limited
                // and a call at 600 ms is accepted.
                _lastRequestByDevice[deviceId] = DateTime.UtcNow;
                return false;
            }
        }

        #endregion

        #region GetStockAsync - Dual Mode (Full + Delta)

        /// <summary>
        /// Returns one page of stock. A LastSyncTimestamp in the request selects delta mode (rows
        /// changed since then), and its absence selects full mode. In both modes the client pages
        /// by echoing LastStockId back as AfterStockId until HasMore is false. The work is
        /// registered with TaskCancellationManager so it can be cancelled by either the caller's
        /// token or the manager.
        /// </summary>
        public StockLookupResponse GetStockAsync(string shopfrontId, string deviceId, StockLookupRequest request, string baseUrl, CancellationToken cancellationToken = default)
        {
            var response = new StockLookupResponse
            {
                ShopfrontId = shopfrontId,
                SyncTimestamp = DateTime.Now
            };

            var shopfronts = AppConfig.Instance.Shopfronts;
            var shopfrontName = shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.Name;
            response.ShopfrontName = shopfrontName;

            // Example: 20000 clamps to 10000. Zero or a negative size first clamps to 1, and the
            // next line then replaces it with 5000.
            var pageSize = Math.Clamp(request.PageSize, 1, MaxPageSize);
            if (request.PageSize <= 0)
                pageSize = DefaultPageSize;

            var lastSync = request.LastSyncTimestamp;
            var isDeltaSync = lastSync.HasValue;
            DateTime? syncTimestamp = lastSync;

            // A sync time more than five minutes ahead of the local clock cannot be trusted, so
            // the request silently falls back to a full sync. The five-minute slack allows for
            // small clock drift between device and server.
            if (isDeltaSync && syncTimestamp.HasValue && syncTimestamp.Value > DateTime.Now.AddMinutes(5))
            {
                syncTimestamp = null;
                isDeltaSync = false;
            }

            response.IsDeltaSync = isDeltaSync;

            var taskName = "StockLookup";
            // The task id links ActivityMonitor, TaskCancellationManager and the end-of-request
            // reporting, so it must be created before the linked token.
            var taskId = ActivityMonitor.TaskStarted(taskName, $"Device: {deviceId}, Shopfront: {shopfrontName ?? shopfrontId}, Mode: {(isDeltaSync ? "Delta" : "Full")}");

            // The linked token is passed to every database call, so cancelling either the HTTP
            // request or the monitored task stops the lookup.
            var linkedToken = TaskCancellationManager.CreateLinkedToken(taskId, cancellationToken);

            try
            {
                int totalItems;
                List<StockItem> items;

                // ── Delta sync branch ──
                if (isDeltaSync && syncTimestamp.HasValue)
                {
                    (totalItems, items) = StockDbHelper.GetStockDeltaSyncAsync(
                        shopfrontId,
                        syncTimestamp.Value,
                        request.AfterStockId,
                        pageSize,
                        linkedToken);

                    response.TotalItems = totalItems;
                    // Example: 12001 items with a page size of 5000 gives ceiling(2.4002) = 3
                    // pages.
                    response.TotalPages = (int)Math.Ceiling((double)totalItems / pageSize);
                    response.LastStockId = items.Count > 0 ? items[items.Count - 1].StockId : null;
                    // HasMore means only that the page came back full. When the last page is
                    // exactly full, HasMore is still true and the next request returns zero items,
                    // which ends the loop.
                    response.HasMore = items.Count == pageSize;
                }
                else // FULL SYNC BRANCH
                {
                    (totalItems, items) = StockDbHelper.GetStockFullSyncAsync(shopfrontId, request.AfterStockId, pageSize, linkedToken);
                    response.TotalItems = totalItems;
                    response.TotalPages = (int)Math.Ceiling((double)totalItems / pageSize);
                    response.LastStockId = items.Count > 0 ? items[items.Count - 1].StockId : null;
                    response.HasMore = items.Count == pageSize;
                }

                // This checks once more between the page query and the sys_info query, so a
                // cancellation during the first query does not start the second.
                linkedToken.ThrowIfCancellationRequested();

                // Build response items
                response.ItemCount = items.Count;


                // Global sys_info
                var (stock1, stock2, customer1, customer2, customer3) = StockDbHelper.GetGlobalSysInfoAsync(shopfrontId, linkedToken);

                // These five values are shopfront-wide settings read from sys_info. They travel
                // with every page, whether the sync is full or delta.
                response.Stock1 = stock1;
                response.Stock2 = stock2;
                response.Customer1 = customer1;
                response.Customer2 = customer2;
                response.Customer3 = customer3;

                // Add URLs to items
                foreach (var item in items)
                {
                    // URLs are added only to items that have a picture file name, so the client
                    // can tell from null URLs that no picture exists.
                    if (!string.IsNullOrEmpty(item.PictureFileName))
                    {
                        // The signature depends only on the shopfront and stock id, so the
                        // thumbnail URL and the full-picture URL share it. The picture endpoint is
                        // expected to check it before serving GetStockPictureAsync's result.
                        var sig = ImageUrlSigner.Sign(shopfrontId, item.StockId);
                        item.ThumbnailUrl = $"{baseUrl}/api/shopfronts/{shopfrontId}/pictures/{item.StockId}/thumbnail?sig={sig}";
                        item.PictureUrl = $"{baseUrl}/api/shopfronts/{shopfrontId}/pictures/{item.StockId}?sig={sig}";
                    }
                }

                response.Items = items;
                response.Success = true;
                response.Message = items.Count == 0
                    ? (isDeltaSync ? "No changes since last sync" : "No items found")
                    : $"Retrieved {items.Count} items";

                // The task is removed from the cancellation manager before it is reported
                // complete, so a cancel request that arrives afterwards no longer targets it.
                TaskCancellationManager.UnregisterTask(taskId);
                ActivityMonitor.TaskCompleted(taskId, $"{response.Items.Count}/{response.TotalItems} items ({(isDeltaSync ? "delta" : "full")})");
                Logger.Log($"Stock lookup: {shopfrontName ?? shopfrontId} - {response.Items.Count}/{response.TotalItems} items ({(isDeltaSync ? "delta" : "full")})");
            }
            catch (OperationCanceledException)
            {
                // Cleanup runs only while the manager still lists the task, which keeps it from
                // being unregistered or reported twice. The exception is always rethrown to the
                // caller.
                if (TaskCancellationManager.IsTaskCancellable(taskId))
                {
                    TaskCancellationManager.UnregisterTask(taskId);
                    ActivityMonitor.TaskCancelled(taskId, "Operation cancelled");
                }
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure removes the task and marks it failed, then rethrows without
                // wrapping the exception.
                TaskCancellationManager.UnregisterTask(taskId);
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }


        /// <summary>
        /// Returns the bytes, MIME type and download name of a stock picture or its thumbnail. An
        /// unknown shopfront, a missing Pictures folder, a missing file or any read error all
        /// produce three nulls, so callers need to check only Picture.
        /// </summary>
        public async Task<(byte[]? Picture, string? ContentType, string? FileName)> GetStockPictureAsync(string shopfrontId, int stockId, bool thumbnail, CancellationToken cancellationToken = default)
        {
            var shopfronts = AppConfig.Instance.Shopfronts;
            var shopfront = shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null)
                return (null, null, null);

            var picturesPath = Path.Combine(shopfront.FolderPath, "Pictures");
            if (!Directory.Exists(picturesPath))
                return (null, null, null);

            // Look for picture file (could be .jpg, .png, .bmp, etc.)
            var extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
            string? picturePath = null;

            // Extensions are tried in array order and the first match wins. If both 12.jpg and
            // 12.png exist, 12.jpg is served.
            foreach (var ext in extensions)
            {
                var testPath = Path.Combine(picturesPath, $"{stockId}{ext}");
                if (File.Exists(testPath))
                {
                    picturePath = testPath;
                    break;
                }
            }

            if (picturePath == null)
                return (null, null, null);

            try
            {
                // The thumbnail path is reached only after the original picture has been found, so
                // a cached thumbnail with no original still returns nulls.
                if (thumbnail)
                {
                    var thumbnailPath = Path.Combine(shopfront.FolderPath, "Thumbnails");
                    var thumbPath = Path.Combine(thumbnailPath, $"{stockId}.jpg");
                    // A cached thumbnail written by UploadStockImageAsync is used first. Otherwise
                    // one is generated from the original for this response and not saved to disk.
                    if (File.Exists(thumbPath))
                    {
                        var thumbBytes = await File.ReadAllBytesAsync(thumbPath, cancellationToken);
                        return (thumbBytes, "image/jpeg", $"{stockId}_thumb.jpg");
                    }

                    // Generate thumbnail on the fly if not exists
                    var genThumbBytes = await GenerateThumbnailAsync(picturePath, cancellationToken);
                    // When generation fails it returns null, and the code falls through so the
                    // full-size picture is sent instead, with its own content type and file name.
                    if (genThumbBytes != null)
                    {
                        return (genThumbBytes, "image/jpeg", $"{stockId}_thumb.jpg");
                    }
                }

                var picBytes = await File.ReadAllBytesAsync(picturePath, cancellationToken);
                var contentType = GetContentType(picturePath);
                var fileName = Path.GetFileName(picturePath);

                return (picBytes, contentType, fileName);
            }
            catch (Exception ex)
            {
                // This catch also takes OperationCanceledException from the async reads, so a
                // cancelled read yields nulls rather than an exception.
                Logger.LogWarning($"Failed to load picture for stock {stockId}: {ex.Message}");
                return (null, null, null);
            }
        }

        #endregion

        #region UpdateStockAsync

        /// <summary>
        /// Applies client edits to stock rows through StockDbHelper and reports updated, missing
        /// and skipped counts. The caller's token is passed through, but the task is not registered
        /// for cancellation. request.Items is read before the try block, so it must not be null.
        /// </summary>
        public StockUpdateResponse UpdateStockAsync(string shopfrontId, string deviceId, StockUpdateRequest request, CancellationToken cancellationToken = default)
        {
            var response = new StockUpdateResponse();
            var taskName = "StockUpdate";
            var shopfronts = AppConfig.Instance.Shopfronts;
            var shopfrontName = shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.Name;

            var taskId = ActivityMonitor.TaskStarted(taskName, $"Device: {deviceId}, Shopfront: {shopfrontName ?? shopfrontId}, Items: {request.Items.Count}");

            try
            {
                // Each item becomes a tuple in the field order that StockDbHelper.UpdateStockAsync
                // expects. DateModified and PricingRules go along, so the helper decides which
                // rows count as skipped.
                var updates = request.Items.Select(i => (i.StockId, i.Description, i.Sell, i.Custom1, i.Custom2, i.LongDesc, i.DateModified, i.PricingRules)).ToList();
                var (updated, missing, skipped) = StockDbHelper.UpdateStockAsync(shopfrontId, updates, cancellationToken);

                response.Success = true;
                response.Updated = updated;
                response.Missing = missing;
                response.Skipped = skipped;
                response.Message = $"Updated {updated} items, {missing} not found, {skipped} skipped";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stock update: {shopfrontName ?? shopfrontId} - {response.Message}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        #endregion

        #region UploadStockImageAsync

        public async Task<StockImageUploadResponse> UploadStockImageAsync(string shopfrontId, int stockId, Stream imageStream, string baseUrl, CancellationToken cancellationToken = default)
        {
            // Stores an uploaded JPEG as the stock item's picture, writes a 200-pixel-wide
            // thumbnail, records the file name in the database and returns signed URLs. Bad input
            // returns Success false with a message instead of throwing, and only unexpected errors
            // are rethrown.
            var response = new StockImageUploadResponse { StockId = stockId };

            var shopfronts = AppConfig.Instance.Shopfronts;
            var shopfront = shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null)
            {
                response.Success = false;
                response.Message = "Shopfront not found";
                return response;
            }

            // Validate stock_id
            if (stockId <= 0)
            {
                response.Success = false;
                response.Message = "Invalid stock_id";
                return response;
            }

            // The task starts only after the cheap checks on shopfront and stock id pass, so
            // rejected ids never appear in the activity monitor.
            var taskId = ActivityMonitor.TaskStarted("StockImageUpload", $"Shopfront: {shopfront.Name}, StockId: {stockId}");

            try
            {
                // Validate image (check magic bytes and basic validation)
                using var memStream = new MemoryStream();
                // The upload is buffered in memory because it is read four times (magic-byte
                // check, decode check, file save, thumbnail), and the request stream may not
                // support seeking. Each use first rewinds Position to 0.
                await imageStream.CopyToAsync(memStream, cancellationToken);
                memStream.Position = 0;

                // Validate JPEG magic bytes (FF D8)
                if (!IsValidJpeg(memStream))
                {
                    response.Success = false;
                    response.Message = "Invalid image format. Only JPEG images are supported.";
                    ActivityMonitor.TaskFailed(taskId, "Invalid image format");
                    return response;
                }

                // Validate image with ImageSharp
                memStream.Position = 0;
                try
                {
                    // A full decode proves the bytes form a readable image beyond the two-byte
                    // signature. Any decoder exception becomes an "Invalid image data" response.
                    using var img = await Image.LoadAsync(memStream, cancellationToken);
                    if (img.Width <= 0 || img.Height <= 0)
                    {
                        response.Success = false;
                        response.Message = "Invalid image dimensions";
                        ActivityMonitor.TaskFailed(taskId, "Invalid image dimensions");
                        return response;
                    }
                }
                catch (Exception imgEx)
                {
                    response.Success = false;
                    response.Message = $"Invalid image data: {imgEx.Message}";
                    ActivityMonitor.TaskFailed(taskId, "Invalid image data");
                    return response;
                }

                // Create directories
                var picturesPath = Path.Combine(shopfront.FolderPath, "Pictures");
                var thumbnailPath = Path.Combine(shopfront.FolderPath, "Thumbnails");
                // CreateDirectory does nothing when a folder already exists, so these calls are
                // safe on every upload.
                Directory.CreateDirectory(picturesPath);
                Directory.CreateDirectory(thumbnailPath);

                // Save original as JPEG
                var pictureFileName = $"{stockId}.jpg";
                // The picture and the thumbnail use the same name, {stockId}.jpg, in separate
                // folders. GetStockPictureAsync looks for the thumbnail under that same name.
                var fullPicturePath = Path.Combine(picturesPath, pictureFileName);
                var thumbPath = Path.Combine(thumbnailPath, pictureFileName);

                memStream.Position = 0;
                // The uploaded bytes are written as received, not re-encoded. FileMode.Create
                // replaces any earlier picture for this stock id.
                using (var fileStream = new FileStream(fullPicturePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await memStream.CopyToAsync(fileStream, cancellationToken);
                }

                // Generate thumbnail
                memStream.Position = 0;
                var thumbBytes = await GenerateThumbnailAsync(memStream, cancellationToken);
                // When generation fails, no thumbnail is written and the upload still succeeds.
                // GetStockPictureAsync can later generate one from the saved original.
                if (thumbBytes != null)
                {
                    await File.WriteAllBytesAsync(thumbPath, thumbBytes, cancellationToken);
                }

                // Update stock item in database
                var updated = StockDbHelper.UpdateStockPictureAsync(shopfrontId, stockId, pictureFileName, cancellationToken);

                response.Success = true;
                response.PictureFileName = pictureFileName;

                var sig = ImageUrlSigner.Sign(shopfrontId, stockId);
                response.ThumbnailUrl = $"{baseUrl}/api/shopfronts/{shopfrontId}/pictures/{stockId}/thumbnail?sig={sig}";
                response.PictureUrl = $"{baseUrl}/api/shopfronts/{shopfrontId}/pictures/{stockId}?sig={sig}";
                // The files stay on disk even when no stock row matches; only the message reports
                // that the database was not changed.
                response.Message = updated ? "Image uploaded and database updated successfully" : "Image uploaded but stock item not found in database";

                ActivityMonitor.TaskCompleted(taskId, $"Image saved: {pictureFileName}");
                Logger.Log($"Stock image upload: {shopfront.Name} - StockId: {stockId}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        #endregion

        #region Stocktake Init Check

        /// <summary>
        /// Returns the audit records for the submitted stock ids since the stocktake started, so
        /// the device can see stock moves it has not yet counted. An empty or missing Data list
        /// returns success at once without starting a task.
        /// </summary>
        public StocktakeAuditResponse GetStocktakeAuditAsync(string shopfrontId, string deviceId, StocktakeInitRequest request, CancellationToken cancellationToken = default)
        {
            const int defaultWindowMinutes = 30;

            var response = new StocktakeAuditResponse { ShopfrontId = shopfrontId };
            var shopfrontName = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.Name;

            if (request?.Data == null || request.Data.Count == 0)
            {
                response.Success = true;
                response.Message = "No stock IDs provided";
                return response;
            }

            response.ShopfrontName = shopfrontName;

            // The paired-device record wins over what the client says about itself. The request's
            // id and name are used only when deviceId is not a paired device.
            var pairedDevice = AppConfig.Instance.PairedDevices.FirstOrDefault(d => d.Id == deviceId);
            response.MobileDeviceId = pairedDevice?.Id ?? request.MobileDeviceId;
            response.MobileDeviceName = pairedDevice?.DeviceName ?? request.MobileDeviceName;

            var taskId = ActivityMonitor.TaskStarted(
                "StocktakeInitCheck",
                $"Device: {pairedDevice?.DeviceName ?? deviceId}, Shopfront: {shopfrontName ?? shopfrontId}");

            try
            {
                // Without DateStarted the window is the last 30 minutes.
                var dateFrom = request.DateStarted ?? DateTime.Now.AddMinutes(-defaultWindowMinutes);

                // A start time more than five minutes ahead is treated as clock error and replaced
                // by the 30-minute default, the same guard GetStockAsync applies to delta
                // timestamps.
                if (dateFrom > DateTime.Now.AddMinutes(5))
                {
                    dateFrom = DateTime.Now.AddMinutes(-defaultWindowMinutes);
                }


                // Zero and negative ids are dropped before the query. Duplicates are kept, so how
                // they are handled is up to StockDbHelper.
                var stockIds = request.Data.Select(x => x.StockId).Where(x => x > 0).ToList();
                var audits = StockDbHelper.GetAuditRecordsAsync(shopfrontId, stockIds, dateFrom, cancellationToken);

                response.TotalStocks = audits.Count;
                response.Data = audits;
                response.Success = true;
                response.Message = $"Found {audits.Count} audits";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stocktake init check: {shopfrontName ?? shopfrontId} - {response.Message}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        #endregion

        #region Stocktake Commit

        /// <summary>
        /// Writes the counted stocktake rows through StockDbHelper and reports inserted and skipped
        /// counts. request.Data is read before the try block, so a null request or list throws
        /// before any task is started.
        /// </summary>
        public StocktakeCommitResponse CommitStocktakeAsync(string shopfrontId, string deviceId, StocktakeCommitRequest request, CancellationToken cancellationToken = default)
        {
            var response = new StocktakeCommitResponse();
            var shopfrontName = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId)?.Name;

            var taskId = ActivityMonitor.TaskStarted(
                "StocktakeCommit",
                $"Device: {deviceId}, Shopfront: {shopfrontName ?? shopfrontId}, Items: {request.Data.Count}");

            try
            {
                var (inserted, skipped) = StockDbHelper.InsertStocktakeAsync(shopfrontId, request.Data, cancellationToken);

                response.Success = true;
                response.Inserted = inserted;
                response.Skipped = skipped;
                response.Message = $"Inserted {inserted} stocktake rows, {skipped} skipped";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stocktake commit: {shopfrontName ?? shopfrontId} - {response.Message}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        #endregion

        #region Stocktake Backup

        /// <summary>
        /// Indented output keeps backup files readable by hand. Loading uses default options, and
        /// property names match because both sides use the default naming.
        /// </summary>
        private static readonly JsonSerializerOptions BackupJsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        /// <summary>
        /// Saves the device's in-progress stocktake as one JSON file so it can be listed and
        /// restored by the two methods below. The request object is filled in before it is
        /// serialised, so the file holds the defaulted values.
        /// </summary>
        public async Task<StocktakeBackupSaveResponse> SaveStocktakeBackupAsync(string shopfrontId, string deviceId, StocktakeBackupRequest request, CancellationToken cancellationToken = default)
        {
            var response = new StocktakeBackupSaveResponse();
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null)
            {
                response.Success = false;
                response.Message = "Shopfront not found";
                return response;
            }

            if (request?.Data == null || request.Data.Count == 0)
            {
                response.Success = false;
                response.Message = "No stocktake data to back up";
                return response;
            }

            var taskId = ActivityMonitor.TaskStarted(
                "StocktakeBackupSave",
                $"Device: {deviceId}, Shopfront: {shopfront.Name}, Items: {request.Data.Count}");

            try
            {
                request.Shopfront ??= shopfront.FolderPath; // default to folder path if not provided
                // TotalStocks falls back to the number of rows when the client sends zero or a
                // negative value.
                if (request.TotalStocks <= 0)
                    request.TotalStocks = request.Data.Count;

                var backupDir = GetStocktakeBackupDirectory();
                Directory.CreateDirectory(backupDir);

                // The device part comes from the client's MobileDeviceId first and the
                // authenticated deviceId second. Invalid characters become underscores, so "Tab/1"
                // becomes "Tab_1".
                var deviceName = SanitizeFileName(request.MobileDeviceId ?? deviceId ?? "UnknownDevice");
                var shopfrontName = SanitizeFileName(shopfront.Name);
                // Fourteen digits of UTC time to the second. Two saves from one device for one
                // shopfront within the same second get the same name, and WriteAllTextAsync then
                // replaces the first file.
                var timestamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                // This name pattern is relied on elsewhere. Listing and loading match
                // "_backup_{shopfront}_{timestamp}.json", and the startup cleanup matches "*_backup_*.json".
                var fileName = $"{deviceName}_backup_{shopfrontName}_{timestamp}.json";
                var fullPath = Path.Combine(backupDir, fileName);

                var json = JsonSerializer.Serialize(request, BackupJsonOptions);
                // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with
                // the JSON text.
                await File.WriteAllTextAsync(fullPath, json, new System.Text.UTF8Encoding(false), cancellationToken);

                response.Success = true;
                response.FileName = fileName;
                response.ItemCount = request.Data.Count;
                // SavedUtc is read separately from the file-name timestamp, so the two can differ
                // by a moment.
                response.SavedUtc = DateTime.UtcNow;
                response.Message = "Backup saved";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stocktake backup saved: {fileName}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Lists this shopfront's backup files, newest first, without reading their content. A
        /// missing backup directory is a successful empty result rather than an error.
        /// </summary>
        public StocktakeBackupListResponse ListStocktakeBackupsAsync(string shopfrontId, string deviceId, CancellationToken cancellationToken = default)
        {
            var response = new StocktakeBackupListResponse();
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null)
            {
                response.Success = false;
                response.Message = "Shopfront not found";
                return response;
            }

            var taskId = ActivityMonitor.TaskStarted(
                "StocktakeBackupList",
                $"Device: {deviceId}, Shopfront: {shopfront.Name}");

            try
            {
                var backupDir = GetStocktakeBackupDirectory();
                if (!Directory.Exists(backupDir))
                {
                    response.Success = true;
                    response.Message = "No backups found";
                    ActivityMonitor.TaskCompleted(taskId, response.Message);
                    return response;
                }

                var shopfrontName = SanitizeFileName(shopfront.Name);
                // Escaping lets shopfront names that contain regex characters such as "." or "("
                // match literally. The trailing \d+ matches the timestamp digits that
                // SaveStocktakeBackupAsync writes.
                var namePattern = $"_backup_{Regex.Escape(shopfrontName)}_\\d+\\.json$";
                // The shopfront filter is a case-insensitive match on the end of the file name, so
                // "Main" does not take "Main_2"'s files. The newest files come first.
                var items = Directory.EnumerateFiles(backupDir, "*.json", SearchOption.TopDirectoryOnly)
                    .Select(path => new FileInfo(path))
                    .Where(info => Regex.IsMatch(info.Name, namePattern, RegexOptions.IgnoreCase))
                    .OrderByDescending(info => info.LastWriteTimeUtc)
                    .Select(info => new StocktakeBackupListItem
                    {
                        FileName = info.Name,
                        SizeBytes = info.Length,
                        LastWriteUtc = info.LastWriteTimeUtc
                    })
                    .ToList();

                response.Success = true;
                response.Items = items;
                response.Message = items.Count == 0 ? "No backups found" : $"Found {items.Count} backup(s)";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stocktake backup list: {shopfront.Name} - {response.Message}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        /// <summary>
        /// Loads one backup by file name, accepting only a bare .json name whose shopfront part
        /// matches the requested shopfront. Rejections return Success false, and only I/O or JSON
        /// errors are rethrown.
        /// </summary>
        public async Task<StocktakeBackupGetResponse> GetStocktakeBackupAsync(string shopfrontId, string deviceId, string fileName, CancellationToken cancellationToken = default)
        {
            var response = new StocktakeBackupGetResponse();
            var shopfront = AppConfig.Instance.Shopfronts.FirstOrDefault(s => s.Id == shopfrontId);
            if (shopfront == null)
            {
                response.Success = false;
                response.Message = "Shopfront not found";
                return response;
            }

            // Path.GetFileName removes any directory part. The ordinal comparison then rejects
            // every name that had one, such as "../x.json" or "sub/x.json", and a null name, since
            // null never equals "".
            var safeName = Path.GetFileName(fileName ?? "");
            if (!string.Equals(fileName, safeName, StringComparison.Ordinal) ||
                !safeName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                response.Success = false;
                response.Message = "Invalid file name";
                return response;
            }

            // Ownership follows the sanitised name, so two shopfronts whose names sanitise to the
            // same text, such as "A/B" and "A_B", can see each other's backups.
            var shopfrontName = SanitizeFileName(shopfront.Name);
            // A file can be loaded only through the shopfront whose sanitised name ends the file
            // name, before the timestamp.
            if (!Regex.IsMatch(safeName, $"_backup_{Regex.Escape(shopfrontName)}_\\d+\\.json$", RegexOptions.IgnoreCase))
            {
                response.Success = false;
                response.Message = "Backup not found for this shopfront";
                return response;
            }

            var taskId = ActivityMonitor.TaskStarted(
                "StocktakeBackupGet",
                $"Device: {deviceId}, Shopfront: {shopfront.Name}, File: {safeName}");

            try
            {
                var backupDir = GetStocktakeBackupDirectory();
                var fullPath = Path.Combine(backupDir, safeName);
                // A name that passed both checks can still be missing, for example after the
                // startup purge. That is reported as a failed task, not thrown.
                if (!File.Exists(fullPath))
                {
                    response.Success = false;
                    response.Message = "Backup file not found";
                    ActivityMonitor.TaskFailed(taskId, response.Message);
                    return response;
                }

                var json = await File.ReadAllTextAsync(fullPath, cancellationToken);
                // The literal JSON text null deserialises to null and is caught below. Malformed
                // JSON throws JsonException, which the outer catch logs and rethrows.
                var payload = JsonSerializer.Deserialize<StocktakeBackupRequest>(json);
                if (payload == null)
                {
                    response.Success = false;
                    response.Message = "Backup file is invalid";
                    ActivityMonitor.TaskFailed(taskId, response.Message);
                    return response;
                }

                response.Success = true;
                response.FileName = safeName;
                response.Data = payload;
                response.Message = "Backup loaded";

                ActivityMonitor.TaskCompleted(taskId, response.Message);
                Logger.Log($"Stocktake backup loaded: {safeName}");
            }
            catch (Exception ex)
            {
                ActivityMonitor.TaskFailed(taskId, ex.Message);
                throw;
            }

            return response;
        }

        private static string GetStocktakeBackupDirectory()
        {
            // Backups go under the application's base directory rather than a shopfront folder, so
            // one directory serves every shopfront.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "incoming", "backup");
        }

        private static string SanitizeFileName(string name)
        {
            // The invalid-character set is platform-specific. On Windows it covers characters such
            // as \ / : * ? " < > |, while on Unix-like systems it is only '/' and the null
            // character.
            foreach (var invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            return name;
        }


        #endregion

        #region Helpers

        /// <summary>
        /// Checks only the two-byte JPEG start-of-image signature. The caller still decodes the
        /// image for a full check.
        /// </summary>
        private static bool IsValidJpeg(Stream stream)
        {
            if (!stream.CanSeek) return false;
            // The length check guarantees that both ReadByte calls get real bytes and never return
            // -1 for end of stream.
            if (stream.Length < 2) return false;

            // Read first 2 bytes - JPEG magic: FF D8
            var originalPos = stream.Position;
            try
            {
                stream.Position = 0;
                var firstByte = stream.ReadByte();
                var secondByte = stream.ReadByte();

                // JPEG magic bytes: FF D8
                return firstByte == 0xFF && secondByte == 0xD8;
            }
            finally
            {
                // The position is restored even when reading throws, so the caller's stream is
                // left as it was found.
                stream.Position = originalPos;
            }
        }

        /// <summary>
        /// Decodes the stream, shrinks it to at most maxWidth pixels wide while keeping the aspect
        /// ratio, and re-encodes it as JPEG at the given quality. Any failure, including
        /// cancellation, returns null, which callers treat as "no thumbnail".
        /// </summary>
        private static async Task<byte[]?> GenerateThumbnailAsync(Stream imageStream, CancellationToken cancellationToken, int maxWidth = 200, int quality = 75)
        {
            try
            {
                using var image = await Image.LoadAsync(imageStream, cancellationToken);

                // Resize if needed
                if (image.Width > maxWidth)
                {
                    // Example: 1000x750 gives ratio 0.2 and height round(150.0) = 150, so the
                    // result is 200x150. Images 200 pixels wide or narrower are re-encoded at
                    // their original size.
                    var ratio = (double)maxWidth / image.Width;
                    var newHeight = (int)Math.Round(image.Height * ratio);
                    image.Mutate(x => x.Resize(maxWidth, newHeight));
                }

                using var ms = new MemoryStream();
                var encoder = new JpegEncoder { Quality = quality };
                await image.SaveAsync(ms, encoder, cancellationToken);
                return ms.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a file extension to a MIME type, ignoring case. Any extension not listed falls back
        /// to application/octet-stream.
        /// </summary>
        private static string GetContentType(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            return ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };
        }

        /// <summary>
        /// Same steps as the stream overload, but ImageSharp opens the file at imagePath itself, as
        /// GetStockPictureAsync needs for thumbnails generated on the fly.
        /// </summary>
        private static async Task<byte[]?> GenerateThumbnailAsync(string imagePath, CancellationToken cancellationToken, int maxWidth = 200, int quality = 75)
        {
            try
            {
                using var image = await Image.LoadAsync(imagePath, cancellationToken);

                // Resize
                if (image.Width > maxWidth)
                {
                    var ratio = (double)maxWidth / image.Width;
                    var newHeight = (int)Math.Round(image.Height * ratio);
                    image.Mutate(x => x.Resize(maxWidth, newHeight));
                }

                using var ms = new MemoryStream();
                var encoder = new JpegEncoder { Quality = quality };
                await image.SaveAsync(ms, encoder, cancellationToken);
                return ms.ToArray();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes backup files last written before now minus maxAge. Errors are swallowed at both
        /// levels, so a locked file or an unreadable directory never stops the type from
        /// initialising.
        /// </summary>
        private static void CleanupOldStocktakeBackups(TimeSpan maxAge)
        {
            try
            {
                var backupDir = GetStocktakeBackupDirectory();
                if (!Directory.Exists(backupDir))
                    return;

                var cutoff = DateTime.UtcNow.Subtract(maxAge);
                // This pattern matches every shopfront's backups, including those of shopfronts no
                // longer configured.
                foreach (var path in Directory.EnumerateFiles(backupDir, "*_backup_*.json", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var info = new FileInfo(path);
                        // Age is judged from the file's last write time, so a backup saved again
                        // under the same name starts its age over.
                        if (info.LastWriteTimeUtc < cutoff)
                        {
                            info.Delete();
                        }
                    }
                    catch
                    {
                        // Ignore individual file failures
                    }
                }
            }
            catch
            {
                // Ignore cleanup failures
            }
        }

        #endregion
    }
}
