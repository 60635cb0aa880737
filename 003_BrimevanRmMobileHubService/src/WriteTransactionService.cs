/*
 * Turns mobile requests for invoices, sales orders or quotes, and laybys into entity trees and
 * saves them through WriteTransactionDbHelper, reporting each step to ActivityMonitor. Each public
 * Create method follows the same path: start a monitored task, get a linked cancellation token for
 * it, validate the request, build the entity through the private Build methods, save it with price
 * calculation on, then unregister the task and report success or failure. Validation failures and
 * most exceptions come back as a response with Success false, while cancellation is rethrown. A
 * separate per-device timestamp map, shared by all callers of one instance, backs the
 * IsRateLimited throttle.
 */
using Brimevan.Rm.MobileHub.Service.Db;
using Brimevan.Rm.MobileHub.Service.Db.Entities;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Model;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Brimevan.Rm.MobileHub.Service
{
   /// <summary>
   /// Service class for handling write transaction operations (invoices, sales orders, layby)
   /// </summary>
   public class WriteTransactionService
   {
      /// <summary>
      /// Maps each device id to the UTC time of its last request that passed the throttle. Nothing
      /// in this class removes entries, so the map keeps one entry per distinct device seen by this
      /// instance.
      /// </summary>
      private readonly ConcurrentDictionary<string, DateTime> _lastRequestByDevice = new ConcurrentDictionary<string, DateTime>();
      /// <summary>
      /// The elapsed time is compared with a strict less-than, so a request arriving exactly 500 ms
      /// after the last accepted one passes.
      /// </summary>
      private const int MinRequestIntervalMs = 500; // throttle: 1 request per device per 500ms

      /// <summary>
      /// Lazy defers construction until Instance is first read and, in its default thread-safety
      /// mode, builds one shared instance even when several threads read it at the same moment.
      /// </summary>
      private static readonly Lazy<WriteTransactionService> _instance = new Lazy<WriteTransactionService>(() => new WriteTransactionService());
      public static WriteTransactionService Instance => _instance.Value;

      /// <summary>
      /// The constructor is public, so instances can exist apart from Instance; each has its own
      /// throttle map, and a device limited in one instance is not limited in another.
      /// </summary>
      public WriteTransactionService()
      {
      }

      /// <summary>
      /// Checks if a request should be throttled
      /// </summary>
      public bool IsRateLimited(string deviceId)
      {
         // The read, the check and the write all run under one lock, so two concurrent calls for
         // the same device cannot both see an old timestamp and both pass. A null deviceId makes
         // the dictionary throw ArgumentNullException.
         lock (_lastRequestByDevice)
         {
            if (_lastRequestByDevice.TryGetValue(deviceId, out DateTime lastRequest))
            {
               // Example: after a request accepted at t=0, one at t=300 ms gives 300 < 500 and is
               // limited, while one at t=600 ms passes.
               if ((DateTime.UtcNow - lastRequest).TotalMilliseconds < MinRequestIntervalMs)
               {
                  // Returning here leaves the stored timestamp unchanged, so the window is
                  // measured from the last accepted request and repeated rejected calls do not
                  // extend it.
                  return true;
               }
            }
            // A device's first request, or any request after the interval, records the current UTC
            // time and is allowed.
            _lastRequestByDevice[deviceId] = DateTime.UtcNow;
            return false;
         }
      }

      /// <summary>
      /// Creates an invoice with all line items and payment.
      /// This is a complete sales transaction.
      /// </summary>
      public CreateInvoiceResponse CreateInvoice(
         string shopfrontId,
         string deviceId,
         CreateInvoiceRequest request,
         System.Threading.CancellationToken cancellationToken = default)
      {
         // SyncTimestamp is taken in local time, whereas the throttle works in UTC.
         var response = new CreateInvoiceResponse
         {
            ShopfrontId = shopfrontId,
            SyncTimestamp = DateTime.Now
         };

         // request is dereferenced here, before the try block, so a null request throws straight
         // to the caller instead of becoming a failure response. The returned taskId keys every
         // later progress, cancellation and completion call.
         string taskId = ActivityMonitor.TaskStarted("CreateInvoice", $"Device: {deviceId}, Shopfront: {shopfrontId}, Customer: {request.CustomerId}");
         // The token returned for taskId, built from the caller's token, is the one checked below
         // and handed to the save.
         var linkedToken = TaskCancellationManager.CreateLinkedToken(taskId, cancellationToken);

         try
         {
            ActivityMonitor.TaskProgress(taskId, 10, "Validating request");

            // Validate request
            if (request.CustomerId <= 0)
            {
               // Each early exit unregisters the task and reports failure itself, because
               // returning here skips the common path below. A CustomerId of zero or any negative
               // value is rejected.
               response.Success = false;
               response.Message = "Customer ID is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            // Either collection alone is enough: an invoice carrying only packages passes, and the
            // check fails only when both are null or empty.
            if ((request.Lines == null || request.Lines.Count == 0) && 
                (request.Packages == null || request.Packages.Count == 0))
            {
               response.Success = false;
               response.Message = "At least one line item or package is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            // This is the last explicit cancellation check; after building, cancellation can only
            // surface through linkedToken inside the save.
            linkedToken.ThrowIfCancellationRequested();
            // Building throws ArgumentException for a package without component lines. The general
            // catch turns that into a failure response such as "Error creating invoice: Package 12
            // must have at least one component line".
            ActivityMonitor.TaskProgress(taskId, 30, "Building invoice");

            // Build the invoice entity
            var invoice = BuildInvoiceFromRequest(request);

            // Prices are recalculated by the helper (calculatePrices true), and its result
            // supplies Success, Message and DocketId.
            ActivityMonitor.TaskProgress(taskId, 50, "Saving to database");

            // Save to database
            var result = WriteTransactionDbHelper.SaveInvoice(
               shopfrontId,
               invoice,
               calculatePrices: true,
               cancellationToken: linkedToken);

            // The helper's outcome is copied through as is, so a save that fails returns its
            // message to the client rather than throwing.
            response.Success = result.Success;
            response.Message = result.Message;
            response.DocketId = result.DocketId;

            // Unregister task
            TaskCancellationManager.UnregisterTask(taskId);

            // The task is already unregistered here, so only monitor reporting follows. A null
            // failure message appears as "Unknown error" in the monitor but stays null in the
            // response.
            if (result.Success)
            {
               ActivityMonitor.TaskProgress(taskId, 100, "Complete");
               ActivityMonitor.TaskCompleted(taskId, $"Invoice {result.DocketId} created");
            }
            else
            {
               ActivityMonitor.TaskFailed(taskId, result.Message ?? "Unknown error");
            }

            return response;
         }
         catch (OperationCanceledException)
         {
            // This catch precedes the general Exception catch, so cancellation is never reported
            // as a failure. Unregistering and marking the task cancelled happen only while
            // TaskCancellationManager still reports it as cancellable, and the rethrow lets the
            // caller observe the cancellation.
            if (TaskCancellationManager.IsTaskCancellable(taskId))
            {
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskCancelled(taskId, "Operation cancelled");
            }
            throw;
         }
         catch (System.IO.FileNotFoundException ex)
         {
            // A FileNotFoundException raised anywhere in the try is reported as a missing
            // shopfront database, with a fixed client message that leaves out the exception text.
            Logger.LogError(ex, $"Database not found for shopfront {shopfrontId}");
            TaskCancellationManager.UnregisterTask(taskId);
            ActivityMonitor.TaskFailed(taskId, "Database not found");
            response.Success = false;
            response.Message = "Shopfront database not found";
            return response;
         }
         catch (Exception ex)
         {
            // Any other exception, including the ArgumentException from package building, is
            // logged, and its message is appended to the response message.
            Logger.LogError(ex, $"Error creating invoice for customer {request.CustomerId}");
            TaskCancellationManager.UnregisterTask(taskId);
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            response.Success = false;
            response.Message = "Error creating invoice: " + ex.Message;
            return response;
         }
      }

      /// <summary>
      /// Converts the request into a Docket entity
      /// </summary>
      private Docket BuildInvoiceFromRequest(CreateInvoiceRequest request)
      {
         // The docket is stamped with transaction code IV. A missing TransactionDate falls back to
         // local now and a missing Drawer to A, and these defaulted values are passed to every
         // line, package and payment so they share one date and drawer. Header totals come from
         // the request and are not recomputed from lines. Exactly one payment is added, of type
         // Account, for the full TotalInc.
         var docket = new Docket
         {
            Customer_Id = request.CustomerId,
            Staff_Id = request.StaffId,
            Docket_Date = request.TransactionDate ?? DateTime.Now,
            Transaction = "IV",
            Custom = request.Custom,
            Comments = request.Comments,
            Drawer = request.Drawer ?? "A",
            Subtotal = request.Subtotal,
            Discount = request.Discount,
            Rounding = request.Rounding,
            Total_Ex = request.TotalEx,
            Total_Inc = request.TotalInc,
            Gp = request.Gp,
            Origin = request.Origin
         };

         // Add regular lines
         if (request.Lines != null)
         {
            foreach (var line in request.Lines)
            {
               // Lines are added in request order, each with its own audit record.
               var docketLine = BuildDocketLine(line, docket.Docket_Date, docket.Drawer);
               docket.DocketLines.Add(docketLine);
            }
         }

         // Add package lines
         if (request.Packages != null)
         {
            foreach (var pack in request.Packages)
            {
               // Packages go into a collection separate from DocketLines; each package's component
               // lines are attached to that package, not to the docket.
               var docketPackage = BuildDocketPackage(pack, docket.Docket_Date, docket.Drawer);
               docket.PackageLines.Add(docketPackage);
            }
         }

         // Add payment record
         docket.Payments.Add(new Payments
         {
            PaymentType = "Account",
            Amount = request.TotalInc,
            Docket_Date = docket.Docket_Date,
            Drawer = docket.Drawer
         });

         // Add delivery address if provided
         if (request.DeliveryAddress != null)
         {
            // Address fields are copied one by one; when no delivery address is sent, none is
            // attached.
            docket.DeliveryAddress = new DocketAddress
            {
               Addr1 = request.DeliveryAddress.Addr1,
               Addr2 = request.DeliveryAddress.Addr2,
               Addr3 = request.DeliveryAddress.Addr3,
               Suburb = request.DeliveryAddress.Suburb,
               State = request.DeliveryAddress.State,
               Postcode = request.DeliveryAddress.Postcode,
               Country = request.DeliveryAddress.Country,
               Phone = request.DeliveryAddress.Phone,
               Delivery_Date = request.DeliveryAddress.DeliveryDate,
               Attention = request.DeliveryAddress.Attention,
               CompanyName = request.DeliveryAddress.CompanyName,
               Comment = request.DeliveryAddress.Comment
            };
         }

         // Add email audit if provided
         if (request.EmailAudit != null)
         {
            // A missing AuditDate defaults to a fresh local now, read separately from any
            // defaulted docket date.
            docket.AuditEmailTransaction = new AuditEmailTransactions
            {
               Audit_Date = request.EmailAudit.AuditDate ?? DateTime.Now,
               Status = request.EmailAudit.Status,
               Subject = request.EmailAudit.Subject,
               Message = request.EmailAudit.Message
            };
         }

         return docket;
      }

      /// <summary>
      /// Builds a DocketLine entity from invoice line request
      /// </summary>
      private DocketLine BuildDocketLine(InvoiceLineRequest line, DateTime docketDate, string drawer)
      {
         // Recalculate GP if not provided or set to 0
         decimal gp = line.Gp;
         // GP is filled in only when the request gives 0 and SellEx is positive; any non-zero GP,
         // even a negative one, is kept. If SellEx and SellInc differ by under 0.01, cost ex is
         // subtracted, otherwise cost inc. Example: SellEx 10, SellInc 11, CostEx 6, CostInc 6.60
         // gives 10 - 6.60 = 3.40; with SellInc 10 it gives 10 - 6 = 4.
         if (gp == 0 && line.SellEx > 0)
         {
            bool incEqualsEx = Math.Abs(line.SellEx - line.SellInc) < 0.01m;
            gp = incEqualsEx ? line.SellEx - line.CostEx : line.SellEx - line.CostInc;
         }

         // The print prices are set to the same values as the sell prices.
         var docketLine = new DocketLine
         {
            Stock_Id = line.StockId,
            Quantity = line.Quantity,
            Cost_Ex = line.CostEx,
            Cost_Inc = line.CostInc,
            Sales_Tax = line.SalesTax,
            Print_Ex = line.SellEx,
            Print_Inc = line.SellInc,
            Sell_Ex = line.SellEx,
            Sell_Inc = line.SellInc,
            Rrp = line.Rrp,
            Gp = gp,
            UnitOf_Measure = line.UnitOfMeasure,
            IsFreight = line.IsFreight,
            IsStatic = line.IsStatic,
            IsPromotion = line.IsPromotion,
            SerialNumbers = line.SerialNumbers
         };

         // Add line description if provided
         if (!string.IsNullOrWhiteSpace(line.Description))
         {
            // A null, empty or whitespace-only description attaches no description record.
            docketLine.DocketDesc = new DocketDesc
            {
               Description = line.Description
            };
         }

         // Add audit entry for stock decrement
         docketLine.AuditItem = new Audit
         {
            Audit_Date = docketDate,
            Stock_Id = line.StockId,
            Movement = -line.Quantity,
            Drawer = drawer ?? "A"
         };

         // The returned line always carries an audit record dated with the docket date, whose
         // Movement is the negated quantity (Quantity 3 gives -3), with the drawer falling back to
         // A when null.
         return docketLine;
      }

      /// <summary>
      /// Builds a DocketPackages entity from package request
      /// </summary>
      private DocketPackages BuildDocketPackage(InvoicePackageRequest pack, DateTime docketDate, string drawer)
      {
         // A null or empty component list throws ArgumentException, which stops building the whole
         // invoice before anything is saved.
         if (pack.ComponentLines == null || pack.ComponentLines.Count == 0)
         {
            throw new ArgumentException($"Package {pack.PackageId} must have at least one component line");
         }

         // Unlike plain lines, the package GP is copied as given and never recalculated.
         var docketPackage = new DocketPackages
         {
            Package_Id = pack.PackageId,
            Quantity = pack.Quantity,
            Sales_Tax = pack.SalesTax,
            Cost_Ex = pack.CostEx,
            Cost_Inc = pack.CostInc,
            Print_Ex = pack.SellEx,
            Print_Inc = pack.SellInc,
            Sell_Ex = pack.SellEx,
            Sell_Inc = pack.SellInc,
            Rrp = pack.Rrp,
            Gp = pack.Gp
         };

         // Add package description if provided
         if (!string.IsNullOrWhiteSpace(pack.Description))
         {
            docketPackage.DocketDesc = new DocketDesc
            {
               Description = pack.Description
            };
         }

         // Add audit entry for package
         docketPackage.AuditItem = new Audit
         {
            Audit_Date = docketDate,
            Stock_Id = pack.PackageId,
            Movement = -pack.Quantity,
            Drawer = drawer ?? "A"
         };

         // Add component line items
         foreach (var comp in pack.ComponentLines)
         {
            // Each component goes through the same line builder, so it gets its own GP fallback
            // and its own audit record with Movement equal to minus its own quantity, not scaled
            // by the package quantity. Together with the package audit keyed on PackageId, a
            // package with two components yields three audit records.
            var componentLine = BuildDocketLine(comp, docketDate, drawer);
            // Package_Id ties the component back to its package; it is set after building because
            // BuildDocketLine has no package parameter.
            componentLine.Package_Id = pack.PackageId;
            docketPackage.DocketLines.Add(componentLine);
         }

         return docketPackage;
      }

      // ---- SALES ORDER METHODS ----

      /// <summary>
      /// Creates a sales order or quote
      /// </summary>
      public CreateSalesOrderResponse CreateSalesOrder(
         string shopfrontId,
         string deviceId,
         CreateSalesOrderRequest request,
         System.Threading.CancellationToken cancellationToken = default)
      {
         // TransactionType is echoed into the response exactly as sent, before validation, so a
         // rejected type still appears in the failed response.
         var response = new CreateSalesOrderResponse
         {
            ShopfrontId = shopfrontId,
            TransactionType = request.TransactionType,
            SyncTimestamp = DateTime.Now
         };

         // Only QU, in any letter case, names the task Quote; anything else, including null or an
         // invalid type, is named Sales Order, so the task is CreateQuote or CreateSalesOrder.
         string taskName = request.TransactionType?.ToUpperInvariant() == "QU" ? "Quote" : "Sales Order";
         string taskId = ActivityMonitor.TaskStarted(
            "Create" + taskName.Replace(" ", ""),
            $"Device: {deviceId}, Shopfront: {shopfrontId}, Customer: {request.CustomerId}");
         
         var linkedToken = TaskCancellationManager.CreateLinkedToken(taskId, cancellationToken);

         try
         {
            ActivityMonitor.TaskProgress(taskId, 10, "Validating request");

            // As with invoices, a zero or negative CustomerId fails.
            if (request.CustomerId <= 0)
            {
               response.Success = false;
               response.Message = "Customer ID is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            // Sales orders have no separate package collection, so at least one line is required;
            // packages arrive as lines flagged IsPackage.
            if (request.Lines == null || request.Lines.Count == 0)
            {
               response.Success = false;
               response.Message = "At least one line item is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            // ToUpperInvariant makes the check case-insensitive, so "so" or "Qu" are accepted. A
            // null type yields null in both comparisons, both are unequal, and the request is
            // rejected.
            if (request.TransactionType?.ToUpperInvariant() != "SO" && 
                request.TransactionType?.ToUpperInvariant() != "QU")
            {
               response.Success = false;
               response.Message = "Transaction type must be 'SO' (Sales Order) or 'QU' (Quote)";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            linkedToken.ThrowIfCancellationRequested();
            // taskName in lower case gives "sales order" or "quote" in progress and error text.
            ActivityMonitor.TaskProgress(taskId, 30, "Building " + taskName.ToLower());

            var salesOrder = BuildSalesOrderFromRequest(request);

            ActivityMonitor.TaskProgress(taskId, 50, "Saving to database");

            // The helper's result supplies SalesOrderId, and on failure its message is passed
            // through.
            var result = WriteTransactionDbHelper.SaveSalesOrder(
               shopfrontId,
               salesOrder,
               calculatePrices: true,
               cancellationToken: linkedToken);

            response.Success = result.Success;
            response.Message = result.Message;
            response.SalesOrderId = result.SalesOrderId;

            TaskCancellationManager.UnregisterTask(taskId);

            if (result.Success)
            {
               ActivityMonitor.TaskProgress(taskId, 100, "Complete");
               ActivityMonitor.TaskCompleted(taskId, $"{taskName} {result.SalesOrderId} created");
            }
            else
            {
               ActivityMonitor.TaskFailed(taskId, result.Message ?? "Unknown error");
            }

            return response;
         }
         catch (OperationCanceledException)
         {
            // Same cancellation handling as invoices: the exception is rethrown after the monitor
            // is updated.
            if (TaskCancellationManager.IsTaskCancellable(taskId))
            {
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskCancelled(taskId, "Operation cancelled");
            }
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
            // The text names the document type chosen above, e.g. "Error creating quote: ...".
            Logger.LogError(ex, $"Error creating {taskName.ToLower()} for customer {request.CustomerId}");
            TaskCancellationManager.UnregisterTask(taskId);
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            response.Success = false;
            response.Message = "Error creating " + taskName.ToLower() + ": " + ex.Message;
            return response;
         }
      }

      /// <summary>
      /// Converts the request into a SalesOrder entity
      /// </summary>
      private SalesOrder BuildSalesOrderFromRequest(CreateSalesOrderRequest request)
      {
         // isQuote decides both the default status and whether line audit records are created.
         bool isQuote = request.TransactionType?.ToUpperInvariant() == "QU";
         // The drawer is defaulted once here and passed to the lines; the sales order header is
         // given no drawer.
         string drawer = request.Drawer ?? "A";
         DateTime orderDate = request.TransactionDate ?? DateTime.Now;
         // A supplied expiry keeps its own calendar day but takes the order date's time of day, so
         // an expiry at midnight with an order at 14:30 becomes that expiry day at 14:30. Without
         // one, the expiry is the order date plus 30 days, time included.
         DateTime expiryDate = request.ExpiryDate.HasValue
            ? request.ExpiryDate.Value.Date.Add(orderDate.TimeOfDay)
            : orderDate.AddDays(30);

         // A positive request status is kept; zero or negative falls back by type, so a quote sent
         // with Status 0 gets 3. Transaction stores the type upper-cased, and Exported starts
         // false.
         var salesOrder = new SalesOrder
         {
            Customer_Id = request.CustomerId,
            Staff_Id = request.StaffId,
            SalesOrder_Date = orderDate,
            Expiry_Date = expiryDate,
            Transaction = request.TransactionType?.ToUpperInvariant() ?? "SO",
            Custom = request.Custom,
            Comments = request.Comments,
            Subtotal = request.Subtotal,
            Discount = request.Discount,
            Rounding = request.Rounding,
            Total_Ex = request.TotalEx,
            Total_Inc = request.TotalInc,
            Status = request.Status > 0 ? request.Status : (isQuote ? 3 : 0), // 0=active SO, 3=quote
            Exported = false
         };

         // Add lines
         if (request.Lines != null)
         {
            foreach (var line in request.Lines)
            {
               // Every line receives the order date rather than a date of its own.
               var soLine = BuildSalesOrderLine(line, salesOrder.SalesOrder_Date, isQuote, drawer);
               salesOrder.LineItems.Add(soLine);
            }
         }

         // Add delivery address if provided
         if (request.DeliveryAddress != null)
         {
            salesOrder.DeliveryAddress = new SalesOrderAddress
            {
               Addr1 = request.DeliveryAddress.Addr1,
               Addr2 = request.DeliveryAddress.Addr2,
               Addr3 = request.DeliveryAddress.Addr3,
               Suburb = request.DeliveryAddress.Suburb,
               State = request.DeliveryAddress.State,
               Postcode = request.DeliveryAddress.Postcode,
               Country = request.DeliveryAddress.Country,
               Phone = request.DeliveryAddress.Phone,
               Delivery_Date = request.DeliveryAddress.DeliveryDate,
               Attention = request.DeliveryAddress.Attention,
               CompanyName = request.DeliveryAddress.CompanyName,
               Comment = request.DeliveryAddress.Comment
            };
         }

         // Add email audit if provided
         if (request.EmailAudit != null)
         {
            salesOrder.AuditEmailTransaction = new AuditEmailTransactions
            {
               Audit_Date = request.EmailAudit.AuditDate ?? DateTime.Now,
               Status = request.EmailAudit.Status,
               Subject = request.EmailAudit.Subject,
               Message = request.EmailAudit.Message
            };
         }

         return salesOrder;
      }

      /// <summary>
      /// Builds a SalesOrderLine entity from request
      /// </summary>
      private SalesOrderLine BuildSalesOrderLine(SalesOrderLineRequest line, DateTime orderDate, bool isQuote, string drawer)
      {
         // Recalculate GP if not provided or set to 0
         decimal gp = line.Gp;
         // Same GP fallback as invoice lines: it applies only when the given GP is 0 and SellEx is
         // positive, choosing cost ex when the two sell prices differ by under 0.01.
         if (gp == 0 && line.SellEx > 0)
         {
            bool incEqualsEx = Math.Abs(line.SellEx - line.SellInc) < 0.01m;
            gp = incEqualsEx ? line.SellEx - line.CostEx : line.SellEx - line.CostInc;
         }

         // Package flags this line as a package header, and every line starts with Status 0.
         var soLine = new SalesOrderLine
         {
            Stock_Id = line.StockId,
            Quantity = line.Quantity,
            Cost_Ex = line.CostEx,
            Cost_Inc = line.CostInc,
            Sales_Tax = line.SalesTax,
            Print_Ex = line.SellEx,
            Print_Inc = line.SellInc,
            Sell_Ex = line.SellEx,
            Sell_Inc = line.SellInc,
            Rrp = line.Rrp,
            Gp = gp,
            UnitOf_Measure = line.UnitOfMeasure,
            Package = line.IsPackage,
            Status = 0, // Active
            IsFreight = line.IsFreight,
            IsStatic = line.IsStatic,
            IsPromotion = line.IsPromotion,
            SerialNumbers = line.SerialNumbers
         };

         // Add line description if provided
         if (!string.IsNullOrWhiteSpace(line.Description))
         {
            soLine.NewDescription = new SalesOrderDesc
            {
               Description = line.Description
            };
         }

         // Add audit entry for stock decrement (only for sales orders, not quotes)
         if (!isQuote)
         {
            // Only sales order lines get an audit record; quote lines get none. Stock_Value is
            // CostEx times quantity, e.g. CostEx 2.50 and Quantity 4 give 10.00, and Drawer is
            // used as the caller already defaulted it.
            soLine.AuditItem = new Audit
            {
               Audit_Date = orderDate,
               Stock_Id = line.StockId,
               Movement = -line.Quantity,
               Stock_Value = line.CostEx * (decimal)line.Quantity,
               Drawer = drawer
            };
         }

         // Add package component lines
         if (line.IsPackage && line.Components != null)
         {
            // Components are built recursively with the same date, quote flag and drawer, so a
            // component that is itself a package with components nests further. On sales orders
            // each component gets its own audit besides the package line's. Components are ignored
            // unless IsPackage is true, and no Package_Id is set on them here.
            foreach (var comp in line.Components)
            {
               var componentLine = BuildSalesOrderLine(comp, orderDate, isQuote, drawer);
               soLine.ComponentLines.Add(componentLine);
            }
         }

         return soLine;
      }

      // ---- LAYBY METHODS ----

      /// <summary>
      /// Creates a layby with all line items.
      /// </summary>
      public CreateLaybyResponse CreateLayby(
         string shopfrontId,
         string deviceId,
         CreateLaybyRequest request,
         System.Threading.CancellationToken cancellationToken = default)
      {
         var response = new CreateLaybyResponse
         {
            ShopfrontId = shopfrontId,
            SyncTimestamp = DateTime.Now
         };

         // Same flow as CreateInvoice, and a null request throws here, before the try block.
         string taskId = ActivityMonitor.TaskStarted("CreateLayby", $"Device: {deviceId}, Shopfront: {shopfrontId}, Customer: {request.CustomerId}");
         var linkedToken = TaskCancellationManager.CreateLinkedToken(taskId, cancellationToken);

         try
         {
            ActivityMonitor.TaskProgress(taskId, 10, "Validating request");

            // Validate request
            if (request.CustomerId <= 0)
            {
               response.Success = false;
               response.Message = "Customer ID is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            // As with invoices, packages alone satisfy this check.
            if ((request.Lines == null || request.Lines.Count == 0) && 
                (request.Packages == null || request.Packages.Count == 0))
            {
               response.Success = false;
               response.Message = "At least one line item or package is required";
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskFailed(taskId, response.Message);
               return response;
            }

            linkedToken.ThrowIfCancellationRequested();
            ActivityMonitor.TaskProgress(taskId, 30, "Building layby");

            // Build the layby entity
            var layby = BuildLaybyFromRequest(request);

            ActivityMonitor.TaskProgress(taskId, 50, "Saving to database");

            // Save to database
            var result = WriteTransactionDbHelper.SaveLayby(
               shopfrontId,
               layby,
               calculatePrices: true,
               cancellationToken: linkedToken);

            // LaybyId comes from the save result and is passed to the client along with its
            // message.
            response.Success = result.Success;
            response.Message = result.Message;
            response.LaybyId = result.LaybyId;

            // Unregister task
            TaskCancellationManager.UnregisterTask(taskId);

            if (result.Success)
            {
               ActivityMonitor.TaskProgress(taskId, 100, "Complete");
               ActivityMonitor.TaskCompleted(taskId, $"Layby {result.LaybyId} created");
            }
            else
            {
               ActivityMonitor.TaskFailed(taskId, result.Message ?? "Unknown error");
            }

            return response;
         }
         catch (OperationCanceledException)
         {
            // Same cancellation handling as the other Create methods: the exception is rethrown
            // once the monitor is updated.
            if (TaskCancellationManager.IsTaskCancellable(taskId))
            {
               TaskCancellationManager.UnregisterTask(taskId);
               ActivityMonitor.TaskCancelled(taskId, "Operation cancelled");
            }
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
            // The ArgumentException from a package without components ends up here as a failed
            // response.
            Logger.LogError(ex, $"Error creating layby for customer {request.CustomerId}");
            TaskCancellationManager.UnregisterTask(taskId);
            ActivityMonitor.TaskFailed(taskId, ex.Message);
            response.Success = false;
            response.Message = "Error creating layby: " + ex.Message;
            return response;
         }
      }

      /// <summary>
      /// Converts the request into a Layby entity
      /// </summary>
      private Layby BuildLaybyFromRequest(CreateLaybyRequest request)
      {
         // The date and drawer are defaulted once and shared by all lines, packages and audit
         // records.
         var transactionDate = request.TransactionDate ?? DateTime.Now;
         var drawer = request.Drawer ?? "A";

         // Expiry_Date equals the layby date, Transaction is LB and Closed starts false. Unlike an
         // invoice, no payment record is added, and the header is given no drawer.
         var layby = new Layby
         {
            Customer_Id = request.CustomerId,
            Staff_Id = request.StaffId,
            Layby_Date = transactionDate,
            Expiry_Date = transactionDate,
            Transaction = "LB",
            Custom = request.Custom,
            Comments = request.Comments,
            Closed = false,
            Subtotal = request.Subtotal,
            Discount = request.Discount,
            Rounding = request.Rounding,
            Total_Ex = request.TotalEx,
            Total_Inc = request.TotalInc,
            Gp = request.Gp
         };

         // Add regular lines
         if (request.Lines != null)
         {
            foreach (var line in request.Lines)
            {
               // Lines keep request order and each one carries its own stock audit.
               var laybyLine = BuildLaybyLine(line, transactionDate, drawer);
               layby.LaybyLines.Add(laybyLine);
            }
         }

         // Add package lines
         if (request.Packages != null)
         {
            foreach (var pack in request.Packages)
            {
               // Packages are kept apart from plain lines, with their components nested under each
               // package.
               var laybyPackage = BuildLaybyPackage(pack, transactionDate, drawer);
               layby.PackageLines.Add(laybyPackage);
            }
         }

         // Add delivery address if provided
         if (request.DeliveryAddress != null)
         {
            // Address fields are copied one by one, and no address is attached when none is sent.
            layby.DeliveryAddress = new LaybyAddress
            {
               Addr1 = request.DeliveryAddress.Addr1,
               Addr2 = request.DeliveryAddress.Addr2,
               Addr3 = request.DeliveryAddress.Addr3,
               Suburb = request.DeliveryAddress.Suburb,
               State = request.DeliveryAddress.State,
               Postcode = request.DeliveryAddress.Postcode,
               Country = request.DeliveryAddress.Country,
               Phone = request.DeliveryAddress.Phone,
               Delivery_Date = request.DeliveryAddress.DeliveryDate,
               Attention = request.DeliveryAddress.Attention,
               CompanyName = request.DeliveryAddress.CompanyName,
               Comment = request.DeliveryAddress.Comment
            };
         }

         // Add email audit if provided
         if (request.EmailAudit != null)
         {
            layby.AuditEmailTransaction = new AuditEmailTransactions
            {
               Audit_Date = request.EmailAudit.AuditDate ?? DateTime.Now,
               Status = request.EmailAudit.Status,
               Subject = request.EmailAudit.Subject,
               Message = request.EmailAudit.Message
            };
         }

         return layby;
      }

      /// <summary>
      /// Builds a LaybyLine entity from layby line request
      /// </summary>
      private LaybyLine BuildLaybyLine(LaybyLineRequest line, DateTime laybyDate, string drawer)
      {
         // Recalculate GP if not provided or set to 0
         decimal gp = line.Gp;
         // Same GP fallback as the other line builders: only a zero GP with positive SellEx is
         // recalculated.
         if (gp == 0 && line.SellEx > 0)
         {
            bool incEqualsEx = Math.Abs(line.SellEx - line.SellInc) < 0.01m;
            gp = incEqualsEx ? line.SellEx - line.CostEx : line.SellEx - line.CostInc;
         }

         var laybyLine = new LaybyLine
         {
            Stock_Id = line.StockId,
            Quantity = line.Quantity,
            Cost_Ex = line.CostEx,
            Cost_Inc = line.CostInc,
            Sales_Tax = line.SalesTax,
            Print_Ex = line.SellEx,
            Print_Inc = line.SellInc,
            Sell_Ex = line.SellEx,
            Sell_Inc = line.SellInc,
            Rrp = line.Rrp,
            Gp = gp,
            UnitOf_Measure = line.UnitOfMeasure,
            IsFreight = line.IsFreight,
            IsStatic = line.IsStatic,
            IsPromotion = line.IsPromotion,
            SerialNumbers = line.SerialNumbers
         };

         // Add line description if provided
         if (!string.IsNullOrWhiteSpace(line.Description))
         {
            laybyLine.LaybyDesc = new LaybyDesc
            {
               Description = line.Description
            };
         }

         // Add audit entry for stock decrement
         laybyLine.AuditItem = new Audit
         {
            Audit_Date = laybyDate,
            Stock_Id = line.StockId,
            Movement = -line.Quantity,
            Drawer = drawer
         };

         // The returned line always carries an audit record with the negated quantity and the
         // drawer as passed in, already defaulted by the caller.
         return laybyLine;
      }

      /// <summary>
      /// Builds a LaybyPackages entity from package request
      /// </summary>
      private LaybyPackages BuildLaybyPackage(LaybyPackageRequest pack, DateTime laybyDate, string drawer)
      {
         // A null or empty component list throws ArgumentException and aborts building the whole
         // layby.
         if (pack.ComponentLines == null || pack.ComponentLines.Count == 0)
         {
            throw new ArgumentException($"Package {pack.PackageId} must have at least one component line");
         }

         // Package GP is copied as given, not recalculated.
         var laybyPackage = new LaybyPackages
         {
            Package_Id = pack.PackageId,
            Quantity = pack.Quantity,
            Sales_Tax = pack.SalesTax,
            Cost_Ex = pack.CostEx,
            Cost_Inc = pack.CostInc,
            Print_Ex = pack.SellEx,
            Print_Inc = pack.SellInc,
            Sell_Ex = pack.SellEx,
            Sell_Inc = pack.SellInc,
            Rrp = pack.Rrp,
            Gp = pack.Gp
         };

         // Add package description if provided
         if (!string.IsNullOrWhiteSpace(pack.Description))
         {
            laybyPackage.LaybyDesc = new LaybyDesc
            {
               Description = pack.Description
            };
         }

         // Add audit entry for package
         laybyPackage.AuditItem = new Audit
         {
            Audit_Date = laybyDate,
            Stock_Id = pack.PackageId,
            Movement = -pack.Quantity,
            Drawer = drawer
         };

         // Add component line items
         foreach (var comp in pack.ComponentLines)
         {
            // Each component goes through BuildLaybyLine and is then tagged with Package_Id, so it
            // gets its own audit record besides the package's.
            var componentLine = BuildLaybyLine(comp, laybyDate, drawer);
            componentLine.Package_Id = pack.PackageId;
            laybyPackage.LaybyLines.Add(componentLine);
         }

         return laybyPackage;
      }
   }
}
