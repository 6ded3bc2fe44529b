/*
 * Wraps the shop's HTTP calls to the catalogue server, one method per endpoint. Most methods build
 * a path and an optional JSON body and pass them to SendAsync. SendAsync adds the shop-key header,
 * sends through Send and either reads the JSON reply or turns a non-success status into an
 * ApiException via Refusal. ResendStaffCodeAsync and BooksFileAsync build their requests
 * themselves because they read no JSON result. Send turns network failures, timeouts and
 * cancellations into ApiException as well.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CymeNia.Api;

/// <summary>Talks to the medicine-catalogue server on behalf of this one shop - every call carries the
/// shop's key. The optional handler lets the tests replace the network with canned answers.
/// Every call that fails leaves as <see cref="ApiException"/>.</summary>
public class PharmClient
{
    /// <summary>
    /// Header that carries the shop key; each request built in this class adds it.
    /// </summary>
    public const string ShopKeyHeader = "x-shop-key";

    /// <summary>
    /// Base address; each request trims its trailing slashes before adding a path that starts with
    /// '/', so a root of "host/" and "/pharm/shop" join as "host/pharm/shop" without a double
    /// slash.
    /// </summary>
    private readonly string _root;
    private readonly string _shopKey;
    private readonly HttpClient _http;

    public PharmClient(string root, string shopKey, HttpMessageHandler? handler = null)
    {
        _root = root;
        _shopKey = shopKey;
        // Both branches set a 60-second timeout. When it runs out, HttpClient throws
        // TaskCanceledException, which Send reports as a dropped connection.
        _http = handler == null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(60) }
            : new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
    }

    public virtual Task<ShopSummary> ShopAsync(CancellationToken ct = default) =>
        SendAsync<ShopSummary>(HttpMethod.Get, "/pharm/shop", null, ct);

    public virtual Task<PushResult> PushAsync(
        string installId, long changeId, JsonObject payload, CancellationToken ct = default)
    {
        // The body sent is {"installId":..., "changes":[{"id":changeId, "payload":...}]}, so each
        // call pushes exactly one change.
        JsonObject body = new JsonObject { ["installId"] = installId };
        // The payload is cloned because a JsonNode can belong to only one parent. Adding the
        // caller's object directly would throw if it already sits in another tree, and would
        // otherwise tie it to this body.
        JsonObject one = new JsonObject { ["id"] = changeId, ["payload"] = payload.DeepClone() };
        body["changes"] = new JsonArray { one };
        return SendAsync<PushResult>(HttpMethod.Post, "/pharm/sync", body, ct);
    }

    /// <summary>
    /// since and limit are numbers, so they go into the query unescaped; limit defaults to 2000.
    /// </summary>
    public virtual Task<PullResult> PullAsync(long since, int limit = 2000, CancellationToken ct = default) =>
        SendAsync<PullResult>(
            HttpMethod.Get, $"/pharm/sync?since={since}&limit={limit}", null, ct);

    /// Registers this install as a desktop device of the given godown.
    public virtual Task<DeviceResult> RegisterAsync(string installId, string godownId, CancellationToken ct = default) =>
        SendAsync<DeviceResult>(HttpMethod.Post, "/pharm/device",
            new JsonObject { ["installId"] = installId, ["godownId"] = godownId, ["kind"] = "desktop" }, ct);

    /// The search a shop runs while it types a bill line, from the shared catalogue.
    public virtual Task<List<Medicine>> SearchMedicinesAsync(
        string q, int limit = 25, CancellationToken ct = default) =>
        SendAsync<List<Medicine>>(HttpMethod.Get,
            $"/pharm/medicines?q={Uri.EscapeDataString(q)}&limit={limit}", null, ct);

    /// One page of the shared medicine list for the Products screen, optionally narrowed to one composition.
    public virtual Task<MedicinePage> BrowseMedicinesAsync(
        string q, int page, int size, CancellationToken ct = default, string? composition = null) =>
        SendAsync<MedicinePage>(HttpMethod.Get,
            $"/pharm/medicines/browse?q={Uri.EscapeDataString(q)}&page={page}&size={size}" +
            (string.IsNullOrWhiteSpace(composition)
                ? "" : "&composition=" + Uri.EscapeDataString(composition)), null, ct);

    /// Medicines in the catalogue that carry the same name.
    public virtual Task<List<Medicine>> SameNameAsync(string name, CancellationToken ct = default) =>
        SendAsync<List<Medicine>>(HttpMethod.Get,
            "/pharm/medicines/same-name?name=" + Uri.EscapeDataString(name), null, ct);

    /// What can stand in for the given medicine.
    public virtual Task<List<Medicine>> SubstitutesAsync(Guid id, CancellationToken ct = default) =>
        SendAsync<List<Medicine>>(HttpMethod.Get,
            $"/pharm/medicines/{id}/substitutes", null, ct);

    /// Products screen's Add.
    public virtual Task<MedicineAdded> AddMedicineAsync(
        NewMedicine medicine, CancellationToken ct = default) =>
        SendAsync<MedicineAdded>(HttpMethod.Post, "/pharm/medicines",
            JsonSerializer.SerializeToNode(medicine, Json), ct);

    /// Every staff login at this shop.
    public virtual async Task<List<StaffLogin>> StaffAsync(CancellationToken ct = default) =>
        (await SendAsync<StaffList>(HttpMethod.Get, "/pharm/staff", null, ct)).Staff;

    /// Staff & Login's Add.
    public virtual Task<StaffLogin> InviteStaffAsync(
        string name, string email, string password, string role, CancellationToken ct = default) =>
        SendAsync<StaffLogin>(HttpMethod.Post, "/pharm/staff",
            new JsonObject { ["name"] = name, ["email"] = email, ["password"] = password, ["role"] = role }, ct);

    /// <summary>
    /// Posts the code for the given staff id and returns the updated login.
    /// </summary>
    public virtual Task<StaffLogin> ConfirmStaffAsync(
        Guid id, string code, CancellationToken ct = default) =>
        SendAsync<StaffLogin>(HttpMethod.Post, $"/pharm/staff/{id}/confirm",
            new JsonObject { ["code"] = code }, ct);

    /// <summary>
    /// No result is read, so this skips SendAsync, which would fail on a reply with no JSON. It
    /// sends an empty JSON object "{}" as the body.
    /// </summary>
    public virtual async Task ResendStaffCodeAsync(Guid id, CancellationToken ct = default)
    {
        using HttpRequestMessage request = new HttpRequestMessage(
            HttpMethod.Post, _root.TrimEnd('/') + $"/pharm/staff/{id}/resend")
        { Content = JsonContent.Create(new { }) };
        // The header is added by hand because this request does not go through SendAsync.
        request.Headers.Add(ShopKeyHeader, _shopKey);
        using HttpResponseMessage response = await Send(request, ct);
        // Any success reply body is ignored; only a refusal is looked at.
        if (!response.IsSuccessStatusCode) throw await Refusal(response, ct);
    }

    /// <summary>
    /// PUT sends only name and role; other fields of the login are not in the body.
    /// </summary>
    public virtual Task<StaffLogin> UpdateStaffAsync(
        Guid id, string name, string role, CancellationToken ct = default) =>
        SendAsync<StaffLogin>(HttpMethod.Put, $"/pharm/staff/{id}",
            new JsonObject { ["name"] = name, ["role"] = role }, ct);

    /// <summary>
    /// The active flag is posted as a JSON boolean.
    /// </summary>
    public virtual Task<StaffLogin> SetStaffActiveAsync(
        Guid id, bool active, CancellationToken ct = default) =>
        SendAsync<StaffLogin>(HttpMethod.Post, $"/pharm/staff/{id}/active",
            new JsonObject { ["active"] = active }, ct);

    /// Every cloud copy this shop has.
    public virtual Task<List<CopyInfo>> CopiesAsync(CancellationToken ct = default) =>
        SendAsync<List<CopyInfo>>(HttpMethod.Get, "/pharm/backups", null, ct);

    /// Makes a cloud copy right now.
    public virtual Task<CopyInfo> TakeCopyAsync(CancellationToken ct = default) =>
        SendAsync<CopyInfo>(HttpMethod.Post, "/pharm/backups", new JsonObject(), ct);

    /// Put the shop's books back as they were on that copy's day.
    public virtual Task<RestoreResult> RestoreAsync(Guid copyId, CancellationToken ct = default) =>
        SendAsync<RestoreResult>(HttpMethod.Post, $"/pharm/backups/{copyId}/restore", new JsonObject(), ct);

    /// The newest copy's file as raw bytes.
    public async Task<byte[]> BooksFileAsync(CancellationToken ct = default)
    {
        // Built by hand like ResendStaffCodeAsync, because the reply is raw bytes rather than
        // JSON.
        using var request = new HttpRequestMessage(HttpMethod.Get, _root.TrimEnd('/') + "/pharm/backups/file");
        request.Headers.Add(ShopKeyHeader, _shopKey);
        using HttpResponseMessage response = await Send(request, ct);
        if (!response.IsSuccessStatusCode) throw await Refusal(response, ct);
        // Reads the whole file into memory at once.
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, JsonNode? body, CancellationToken ct)
    {
        // The request is disposed when the method returns, after the reply has been read.
        using var request = new HttpRequestMessage(method, _root.TrimEnd('/') + path);
        request.Headers.Add(ShopKeyHeader, _shopKey);
        // GET calls pass a null body and so send no content; any other body goes out as UTF-8 JSON
        // text.
        if (body != null) request.Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");

        using HttpResponseMessage response = await Send(request, ct);
        // A reply of JSON "null" deserialises to null and is turned into an ApiException with both
        // flags false.
        if (response.IsSuccessStatusCode)
            return await response.Content.ReadFromJsonAsync<T>(Json, ct)
                   ?? throw new ApiException("The server answered with nothing.", false, false);

        // Reached only for non-success statuses; Refusal builds the exception and this line throws
        // it.
        throw await Refusal(response, ct);
    }

    /// Sends a request, carrying every way that it can fail back as the same ApiException a refusal is.
    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // Only the three exception types in the filter are caught. Others pass through unchanged.
        // A cancelled ct also lands here, so the caller's own cancellation comes back as an
        // ApiException too.
        try
        {
            return await _http.SendAsync(request, ct);
        }
        catch (Exception exception) when
            (exception is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // Only name-resolution and connection errors mean the server was never reached.
            // Timeouts, cancellations and other failures get the Sale Book warning because the
            // request may already have been carried out.
            bool notConnected = exception is HttpRequestException connection
                && (connection.HttpRequestError == HttpRequestError.NameResolutionError
                    || connection.HttpRequestError == HttpRequestError.ConnectionError);
            throw new ApiException(
                notConnected
                    ? ApiException.NoInternet
                    : "The internet dropped while talking to our server. Check the Sale Book before billing again.",
                true, false);
        }
    }

    /// Reads the server's reason for turning a request down.
    private static async Task<ApiException> Refusal(
        HttpResponseMessage response, CancellationToken ct)
    {
        // Stays empty if the body is unreadable or holds none of the known fields.
        string says = "";
        try
        {
            // Preference order is "error", then the first message in "errors", then "detail". For
            // example, {"errors":{"name":["Required"]}} gives "Required".
            ErrorBody? body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json, ct);
            says = body?.Error
                   ?? body?.Errors?.Values.SelectMany(v => v).FirstOrDefault()
                   ?? body?.Detail
                   ?? "";
        }
        catch (Exception)
        {
            // a proxy or a crash can answer in no JSON at all
        }

        // With no reason found, a 500 reply reads "The server did not take it (500)."
        var description = says.Length > 0
            ? says
            : $"The server did not take it ({(int)response.StatusCode}).";
        // The locked flag is true only for 401 and 403.
        bool locked = response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                          or System.Net.HttpStatusCode.Forbidden;
        return new ApiException(description, false, locked);
    }

    /// <summary>
    /// Web defaults read property names case-insensitively and write camelCase. The same options
    /// are used for every reply and for the AddMedicineAsync body.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Explicit names map the server's lower-case fields. Any field missing from the reply is left
    /// null.
    /// </summary>
    private sealed record ErrorBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("error")] string? Error,
        [property: System.Text.Json.Serialization.JsonPropertyName("detail")] string? Detail = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("errors")] Dictionary<string, string[]>? Errors = null);
}
