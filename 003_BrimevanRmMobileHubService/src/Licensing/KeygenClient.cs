/*
 * Wraps the licensing service calls the hub uses: key validation, machine activation, listing and
 * deactivation, licence detail and entitlement reads, and the usage and transfer counters. Every
 * request passes through SendAsync, which builds the account-scoped relative path, sets the
 * JSON:API media type, chooses the Authorization scheme and parses the body into a detached
 * JsonElement. CheckedAsync turns any status of 300 or above into an exception. ValidateAsync does
 * not use it; it returns the service's refusal as values instead. Responses are read through Prop,
 * Str and Int, which give default or null for any missing or mistyped member instead of throwing.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Brimevan.Rm.MobileHub.Service.Licensing;

/// <summary>
/// The hub's client for the licensing service's JSON:API under /v1/accounts/{account}, relative to the
/// HttpClient's BaseAddress. Calls authenticate with the licence key; the product token, when set, is
/// used only for the licence metadata update a licence cannot make itself. Failed calls throw with the
/// service's error code and the HTTP status in the message.
/// </summary>
public sealed class KeygenClient
{
    /// <summary>
    /// Used both as the Accept header and as the content type of every request body.
    /// </summary>
    private const string MediaType = "application/vnd.api+json";
    /// <summary>
    /// The single PATCH method instance, used only for the licence metadata update.
    /// </summary>
    private static readonly HttpMethod Patch = new("PATCH");

    private readonly HttpClient _http;
    private readonly string _account;
    private readonly string? _productToken;

    public KeygenClient(HttpClient http, string account, string? productToken)
    {
        _http = http;
        // The account is escaped once here for every path. Licence and machine ids are escaped in
        // each call that puts them in a path.
        _account = Uri.EscapeDataString(account);
        _productToken = productToken;
    }

    /// <summary>
    /// The licence id comes back whenever the service knows the key, also when validation fails
    /// (e.g. NO_MACHINE).
    /// </summary>
    public async Task<(bool ok, string code, string detail, string? licenseId)> ValidateAsync(string key, string fingerprint, CancellationToken ct)
    {
        // The key travels in the body, so a null key is passed and validate-key is sent without an
        // Authorization header.
        var (status, root) = await SendAsync(HttpMethod.Post, "licenses/actions/validate-key", null,
            new { meta = new { key, scope = new { fingerprint } } }, ct);
        // A failing status, a non-object body or a missing meta all count as failure with the
        // service's error code. A 2xx answer with meta falls through even when the key is invalid,
        // and then meta's code is returned.
        if (status >= 300 || root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("meta", out var meta))
        {
            var (code, detail) = Error(status, root);
            return (false, code, detail, null);
        }

        var data = Prop(root, "data");
        var licenseId = data.ValueKind == JsonValueKind.Object ? Str(data, "id") : null;
        // Valid only when meta.valid is the JSON literal true; a missing code or detail becomes
        // "".
        return (Prop(meta, "valid").ValueKind == JsonValueKind.True, Str(meta, "code") ?? "", Str(meta, "detail") ?? "", licenseId);
    }

    public Task ActivateMachineAsync(string key, string licenseId, string fingerprint, string platform, string name, CancellationToken ct) =>
        CheckedAsync(HttpMethod.Post, "machines", key, new
        {
            data = new
            {
                type = "machines",
                attributes = new { fingerprint, platform, name },
                relationships = new { license = new { data = new { type = "licenses", id = licenseId } } }
            }
        }, ct);

    public async Task<List<(string machineId, string fingerprint)>> ListMachinesAsync(string key, string licenseId, CancellationToken ct)
    {
        // Only the first page is read, at most 100 machines. A success body whose data is not an
        // array makes EnumerateArray throw InvalidOperationException.
        var root = await CheckedAsync(HttpMethod.Get, $"licenses/{Uri.EscapeDataString(licenseId)}/machines?page[size]=100&page[number]=1", key, null, ct);
        return Prop(root, "data").EnumerateArray()
            .Select(m => (Str(m, "id") ?? "", Str(Prop(m, "attributes"), "fingerprint") ?? ""))
            .ToList();
    }

    public Task DeactivateMachineAsync(string key, string machineId, CancellationToken ct) =>
        CheckedAsync(HttpMethod.Delete, $"machines/{Uri.EscapeDataString(machineId)}", key, null, ct);

    /// <summary>
    /// Transfer counts are kept in the licence's metadata (transferCount, maxTransfers; 5 when unset).
    /// </summary>
    public async Task<LicenseDetails> GetLicenseDetailsAsync(string key, string licenseId, CancellationToken ct)
    {
        // Prop tolerates a missing level: each absent member yields a default element, and the
        // readers then return null.
        var attributes = Prop(Prop(await GetLicenseAsync(key, licenseId, ct), "data"), "attributes");
        var metadata = Prop(attributes, "metadata");
        var expiry = Prop(attributes, "expiry");
        // A string expiry is parsed by GetDateTime, which throws FormatException for text it
        // cannot read, and the result is converted to UTC. A null or absent expiry means none.
        // MaxUses stays null when unset, while Uses falls back to 0.
        return new LicenseDetails
        {
            ExpiryDate = expiry.ValueKind == JsonValueKind.String ? expiry.GetDateTime().ToUniversalTime() : null,
            MaxUses = Int(attributes, "maxUses"),
            Uses = Int(attributes, "uses") ?? 0,
            Status = Str(attributes, "status") ?? "",
            TransferCount = Int(metadata, "transferCount") ?? 0,
            MaxTransfers = Int(metadata, "maxTransfers") ?? 5
        };
    }

    /// <summary>
    /// The limit is the "limit" metadata of the licence's entitlement with the given code; 0 (no
    /// limit) when the licence has no such entitlement or it carries no limit.
    /// </summary>
    public async Task<int> GetEntitlementLimitAsync(string key, string licenseId, string code, CancellationToken ct)
    {
        // Only the first 100 entitlements are searched, and codes match without regard to case.
        var root = await CheckedAsync(HttpMethod.Get, $"licenses/{Uri.EscapeDataString(licenseId)}/entitlements?page[size]=100&page[number]=1", key, null, ct);
        var entitlement = Prop(root, "data").EnumerateArray()
            .Select(e => Prop(e, "attributes"))
            .FirstOrDefault(a => string.Equals(Str(a, "code"), code, StringComparison.OrdinalIgnoreCase));
        // With no match, FirstOrDefault yields a default JsonElement. Prop and Int then return
        // null, so the result is 0.
        return Int(Prop(entitlement, "metadata"), "limit") ?? 0;
    }

    public async Task<(int transferCount, int maxTransfers)> GetTransferMetadataAsync(string key, string licenseId, CancellationToken ct)
    {
        // Reads the whole licence through GetLicenseDetailsAsync, so the same fallbacks apply: 0
        // transfers used and 5 allowed.
        var details = await GetLicenseDetailsAsync(key, licenseId, ct);
        return (details.TransferCount, details.MaxTransfers);
    }

    /// <summary>
    /// Metadata is replaced as a whole on update, so the other keys are read and written back.
    /// </summary>
    public async Task IncrementTransferCountAsync(string key, string licenseId, CancellationToken ct)
    {
        var metadataElement = Prop(Prop(Prop(await GetLicenseAsync(key, licenseId, ct), "data"), "attributes"), "metadata");
        // The existing metadata is copied into a dictionary whose values remain JSON elements, so
        // keys other than transferCount are written back as they were read.
        var metadata = metadataElement.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<Dictionary<string, object?>>(metadataElement.GetRawText()) ?? new()
            : new Dictionary<string, object?>();
        // For example, a stored 2 becomes 3. A missing, fractional or out-of-range value counts as
        // 0, so the result is 1.
        metadata["transferCount"] = (Int(metadataElement, "transferCount") ?? 0) + 1;
        // Sent with the product token when one is configured; without it, the request falls back
        // to licence key authorisation.
        await CheckedAsync(Patch, $"licenses/{Uri.EscapeDataString(licenseId)}", key,
            new { data = new { type = "licenses", attributes = new { metadata } } }, ct, useProductToken: true);
    }

    /// <summary>
    /// Posts the increment-usage action, adding count to the licence's uses.
    /// </summary>
    public Task IncrementUsesAsync(string key, string licenseId, int count, CancellationToken ct) =>
        CheckedAsync(HttpMethod.Post, $"licenses/{Uri.EscapeDataString(licenseId)}/actions/increment-usage", key,
            new { meta = new { increment = count } }, ct);

    private Task<JsonElement> GetLicenseAsync(string key, string licenseId, CancellationToken ct) =>
        CheckedAsync(HttpMethod.Get, $"licenses/{Uri.EscapeDataString(licenseId)}", key, null, ct);

    private async Task<JsonElement> CheckedAsync(HttpMethod method, string path, string? key, object? body, CancellationToken ct, bool useProductToken = false)
    {
        var (status, root) = await SendAsync(method, path, key, body, ct, useProductToken);
        if (status >= 300)
        {
            var (code, detail) = Error(status, root);
            // The query string is cut from the path in the message, so paging parameters do not
            // appear in it.
            throw new HttpRequestException($"Licensing service {method} {path.Split('?')[0]} failed: HTTP {status} {code}: {detail}");
        }
        return root;
    }

    private async Task<(int status, JsonElement root)> SendAsync(HttpMethod method, string path, string? key, object? body, CancellationToken ct, bool useProductToken = false)
    {
        // The path is relative, so it resolves against the HttpClient's BaseAddress.
        using var request = new HttpRequestMessage(method, $"v1/accounts/{_account}/{path}");
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
        // The product token is used only when requested and present. Otherwise the licence key is
        // sent under the "License" scheme, and with neither, no Authorization header is sent.
        if (useProductToken && _productToken != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _productToken);
        }
        else if (key != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("License", key);
        }
        if (body != null)
        {
            // Default serializer options keep the anonymous objects' property names as written,
            // which are already the lower-case JSON:API member names.
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(MediaType);
        }

        using var response = await _http.SendAsync(request, ct);
        // The body is read whatever the status, because errors come back as JSON:API error
        // documents.
        var text = await response.Content.ReadAsStringAsync();
        JsonElement root = default;
        try
        {
            // Clone detaches the element from the parsed document so it stays usable after return.
            // An empty body leaves the default element, which Prop treats as having no members.
            if (!string.IsNullOrWhiteSpace(text)) root = JsonDocument.Parse(text).RootElement.Clone();
        }
        catch (JsonException)
        {
            // A body that is not JSON (e.g. a proxy's error page) leaves only the status to report.
        }
        return ((int)response.StatusCode, root);
    }

    /// <summary>
    /// The first JSON:API error's code and detail (or title); the bare status when there is none.
    /// </summary>
    private static (string code, string detail) Error(int status, JsonElement root)
    {
        var errors = Prop(root, "errors");
        if (errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0)
        {
            // Only the first error is reported. A missing code falls back to HTTP_ followed by the
            // status, for example HTTP_422.
            var error = errors[0];
            return (Str(error, "code") ?? "HTTP_" + status, Str(error, "detail") ?? Str(error, "title") ?? "");
        }
        // Also reached for error bodies that are not JSON:API, and by ValidateAsync for a 2xx
        // answer without meta.
        return ("HTTP_" + status, "Unexpected answer from the licensing service.");
    }

    private static JsonElement Prop(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    private static string? Str(JsonElement element, string name)
    {
        var value = Prop(element, name);
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static int? Int(JsonElement element, string name)
    {
        var value = Prop(element, name);
        // Only JSON numbers that fit Int32 are read; 3.5 or 5000000000 give null, as does a
        // numeric string.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;
    }
}
