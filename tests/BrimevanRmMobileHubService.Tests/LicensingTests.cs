/*
 * Tests licence activation and write enforcement against a local licensing service that refuses
 * every request. The collection fixture runs a Python script as that service and points
 * AppConfig.KeygenBaseUrl at it. It also moves the licence store by setting XDG_DATA_HOME to a
 * temp folder, and undoes all of this on disposal. The tests drive LicenseManager directly and run
 * LicenseEnforcementFilter with a hand-built action context.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service.Filters;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Brimevan.Rm.MobileHub.Service.Licensing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Runs alone: it moves the licence store (LicenseManager.GetDefaultRootPath, under XDG_DATA_HOME on Mono)
    // into a temp folder and points the hub's licensing address at the refusing stand-in.
    [CollectionDefinition("Licensing", DisableParallelization = true)]
    public class LicensingCollection : ICollectionFixture<RefusingLicensingService> { }

    /// <summary>
    /// Created once for the Licensing collection and disposed after its last test, so every test in
    /// the collection sees the same service and temp store.
    /// </summary>
    public sealed class RefusingLicensingService : IDisposable
    {
        readonly Process _process;
        /// <summary>
        /// Kept so Dispose can put the variable back; a null here means it was unset, and restoring
        /// null removes it again.
        /// </summary>
        readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Kept so Dispose can point the hub back at its configured licensing address.
        /// </summary>
        readonly string _oldBaseUrl = AppConfig.Instance.KeygenBaseUrl;
        /// <summary>
        /// A new GUID per run keeps the store folder unique, so earlier runs leave nothing in it.
        /// </summary>
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "hub-licensing-" + Guid.NewGuid().ToString("N"));

        public RefusingLicensingService()
        {
            // Walks up from the test output folder until it finds the script. Parent becomes null
            // at the filesystem root, which raises the error.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            string script;
            while (!File.Exists(script = Path.Combine(dir.FullName, "stubs", "licensing", "refusing_service.py")))
                dir = dir.Parent ?? throw new InvalidOperationException("stubs/licensing not found above the test output");
            // Port 0 lets the script choose a free port; stdout is redirected so its first line
            // can be read below.
            _process = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port 0") { UseShellExecute = false, RedirectStandardOutput = true })!;
            // Blocks until the script prints its first line; null means the output closed before
            // anything was printed.
            var line = _process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
            // The base URL is everything from the first http onward in that line.
            AppConfig.Instance.KeygenBaseUrl = line.Substring(line.IndexOf("http", StringComparison.Ordinal));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            // Confirms that GetDefaultRootPath reads the new variable. Otherwise the tests would
            // write to the real licence store.
            if (!LicenseManager.GetDefaultRootPath().StartsWith(DataHome, StringComparison.Ordinal))
                throw new InvalidOperationException("the licence store did not move to " + DataHome);
        }

        public void Dispose()
        {
            // Stops the script before its process handle is released.
            _process.Kill();
            _process.Dispose();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            AppConfig.Instance.KeygenBaseUrl = _oldBaseUrl;
            // Deletes the temp store and everything the tests saved under it.
            Directory.Delete(DataHome, true);
        }
    }

    [Collection("Licensing")]
    public class LicensingTests
    {
        /// <summary>
        /// The key is never accepted by the service, so every online step is refused.
        /// </summary>
        const string Account = "test-account", NotAKey = "NOT-A-KEY";
        readonly RefusingLicensingService _service;

        /// <summary>
        /// xUnit injects the shared fixture; its DataHome gives each manager a folder under the
        /// temp store.
        /// </summary>
        public LicensingTests(RefusingLicensingService service) => _service = service;

        /// <summary>
        /// A new store on whatever the default root is now, so the moved XDG_DATA_HOME is honoured
        /// and each read sees what is on disk.
        /// </summary>
        static LicenseStore DefaultStore() => new LicenseStore(LicenseManager.GetDefaultRootPath());

        // The filter as ASP.NET Core 2.3 runs it: returns the result it set, or null when it let the action run.
        static async Task<ObjectResult?> RunFilter(string method, string path)
        {
            // A bare HTTP context carrying only the method and path the filter decides on.
            var http = new DefaultHttpContext();
            http.Request.Method = method;
            http.Request.Path = path;
            var action = new ActionContext(http, new RouteData(), new ActionDescriptor());
            var context = new ActionExecutingContext(action, new List<IFilterMetadata>(), new Dictionary<string, object>(), null);
            // Set by the next delegate, so the test can tell whether the filter let the action
            // run.
            var ran = false;
            await new LicenseEnforcementFilter().OnActionExecutionAsync(context, () =>
            {
                ran = true;
                return Task.FromResult(new ActionExecutedContext(action, new List<IFilterMetadata>(), null));
            });
            // A null Result must mean the action ran, and a set Result must mean it did not.
            Assert.Equal(ran, context.Result == null);
            // The cast throws if the filter ever sets a result that is not an ObjectResult.
            return (ObjectResult?)context.Result;
        }

        /// <summary>
        /// Reads a property of the response body by reflection, because the body type is not named
        /// here.
        /// </summary>
        static object? Field(ObjectResult result, string name) => result.Value!.GetType().GetProperty(name)!.GetValue(result.Value);

        [Fact]
        public async Task ActivationAndTransferAreRefusedAndNothingIsStored()
        {
            // This manager uses its own folder under DataHome, separate from the default store the
            // filter tests use.
            var manager = new LicenseManager(Path.Combine(_service.DataHome, "manager"), Account);

            var (ok, code, detail, isConflict) = await manager.RegisterOrActivateAsync(Account, NotAKey, null, CancellationToken.None);
            // The service's refusal is reported as NOT_FOUND and not treated as a conflict.
            Assert.Equal((false, "NOT_FOUND", "does not exist", false), (ok, code, detail, isConflict));

            var transfer = await manager.TransferAsync(NotAKey, CancellationToken.None);
            Assert.Equal((false, "INVALID_KEY"), (transfer.ok, transfer.code));

            // No licence file or key was written, and the status reads Invalid.
            Assert.False(manager.IsLicenseFilePresent());
            Assert.False(manager.HasStoredLicenseKey());
            Assert.Equal(LicenseState.Invalid, manager.GetLicenseStatus().State);
        }

        // A fresh install is read-only: the three write routes answer 403, everything else runs.
        [Theory]
        [InlineData("POST", "/api/stock/update", true)]
        [InlineData("POST", "/api/pictures/upload/12", true)]
        [InlineData("POST", "/api/stocktake/commit", true)]
        [InlineData("GET", "/api/stock/update", false)]
        [InlineData("POST", "/api/customers/update", false)]
        public async Task ReadOnlyLicenceBlocksOnlyTheWriteRoutes(string method, string path, bool blocked)
        {
            // File.Delete does nothing when the file is absent, so every case starts with no
            // licence.
            File.Delete(Path.Combine(LicenseManager.GetDefaultRootPath(), "license.json"));

            var result = await RunFilter(method, path);

            // A non-null result means the filter answered itself and the action never ran.
            Assert.Equal(blocked, result != null);
            if (blocked)
            {
                Assert.Equal(403, result!.StatusCode);
                // The 403 body reports the state Invalid.
                Assert.Equal("Invalid", Field(result, "state"));
            }
        }

        // A trial with an item limit checks online before a write; the refusal blocks it and is stored (now read-only).
        [Fact]
        public async Task TrialWithItemLimitNeedsTheOnlineCheckForWrites()
        {
            // A trial licence, last seen valid, with a stocktake item limit of 100 and a key the
            // service refuses.
            DefaultStore().Save(new LicenseConfig
            {
                LicenseKeyProtected = LicenseStore.Protect(NotAKey), LicenseId = "lic-1", HasBeenActivated = true,
                LastValid = true, IsTrialLicense = true, StocktakeItemLimit = 100
            });

            // A read passes without going online, so the last validation time stays at MinValue.
            Assert.Null(await RunFilter("GET", "/api/stock"));
            Assert.Equal(DateTime.MinValue, DefaultStore().Load()!.LastValidatedUtc);

            // A write now needs the online check, which the service refuses.
            var result = await RunFilter("POST", "/api/stocktake/commit");
            Assert.Equal(403, result!.StatusCode);
            // The licence code names the trial rule, and detail carries the service's NOT_FOUND.
            Assert.Equal("TRIAL_ONLINE_REQUIRED", Field(result, "licenseCode"));
            Assert.Equal("NOT_FOUND", Field(result, "detail"));
            // The blocked commit does not count toward the item limit.
            Assert.Equal(0, DefaultStore().Load()!.StocktakeItemsUsed);
            // A new manager on the default store reads the stored refusal as Suspended.
            Assert.Equal(LicenseState.Suspended, new LicenseManager(LicenseManager.GetDefaultRootPath(), Account).GetLicenseStatus().State);
        }
    }
}
