using System.Net;
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service.Filters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.DependencyInjection;

namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
/// Starts and stops the Web API (ServerController on Kestrel, HTTP on every IPv4 address). The main
/// window calls it; nothing in it needs a window.
/// </summary>
public static class WebHostRunner
{
    /// <summary>
    /// ASP.NET Core's web defaults for System.Text.Json: [JsonPropertyName] where given, camelCase
    /// otherwise, names read without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static IWebHost? _host;

    public static bool IsRunning => _host != null;

    public static void Start(int port)
    {
        if (_host != null) return;

        // A bare WebHostBuilder reads no appsettings.json, so the hub's own settings file beside
        // the exe is neither loaded nor watched as host configuration. AddMvcCore brings no
        // Newtonsoft formatters; the System.Text.Json pair below is the only JSON. Compatibility
        // 2.1 keeps [ApiController] from taking CancellationToken parameters for a request body.
        var host = new WebHostBuilder()
            .UseKestrel(options => options.Listen(IPAddress.Any, port))
            .ConfigureServices(services => services.AddMvcCore(options =>
            {
                options.Filters.Add(new ApiTimingFilter());
                options.Filters.Add(new CloseFormsFilter());
                options.Filters.Add(new LicenseEnforcementFilter());
                options.InputFormatters.Add(new SystemTextJsonInputFormatter());
                options.OutputFormatters.Add(new SystemTextJsonOutputFormatter());
            }).SetCompatibilityVersion(CompatibilityVersion.Version_2_1))
            .Configure(app => app.UseMvc())
            .Build();

        try
        {
            host.Start();
        }
        catch
        {
            host.Dispose();
            throw;
        }
        _host = host;
    }

    public static void Stop()
    {
        var host = _host;
        _host = null;
        if (host == null) return;

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        host.StopAsync(cts.Token).GetAwaiter().GetResult();
        host.Dispose();
    }

    private sealed class SystemTextJsonInputFormatter : InputFormatter
    {
        public SystemTextJsonInputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
            SupportedMediaTypes.Add("text/json");
            SupportedMediaTypes.Add("application/*+json");
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            try
            {
                var model = await JsonSerializer.DeserializeAsync(context.HttpContext.Request.Body, context.ModelType, JsonOptions);
                return await InputFormatterResult.SuccessAsync(model);
            }
            catch (JsonException ex)
            {
                context.ModelState.TryAddModelError(context.ModelName, ex.Message);
                return await InputFormatterResult.FailureAsync();
            }
        }
    }

    private sealed class SystemTextJsonOutputFormatter : OutputFormatter
    {
        public SystemTextJsonOutputFormatter()
        {
            SupportedMediaTypes.Add("application/json");
            SupportedMediaTypes.Add("text/json");
        }

        public override Task WriteResponseBodyAsync(OutputFormatterWriteContext context) =>
            JsonSerializer.SerializeAsync(context.HttpContext.Response.Body, context.Object,
                context.Object?.GetType() ?? typeof(object), JsonOptions);
    }
}
