/*
 * Talks to the activation API over one shared HttpClient to sign in, re-verify a saved session,
 * check a password, send and use a reset code, change the mobile number and sign out. Each request
 * is built by Request, which posts a JSON body to ApiConfig.BaseUrl plus a path and adds the app
 * key header; calls tied to a session then add a Bearer token. Sign-in writes a Session and sets
 * Current, verify may rewrite the session with a renewed token and update Current, and sign-out
 * clears both. Network errors and timeouts come back as result values or message strings instead
 * of thrown exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace CymeNia.Api;

public static class Account
{
    /// <summary>
    /// Shared by every call so connections are reused; a request that runs past 25 seconds ends in
    /// TaskCanceledException, which the methods below handle as a network failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };

    /// <summary>
    /// Last entitlement the server reported, shared across the app: SignInAsync and VerifyAsync set
    /// it from server answers, VerifyAsync sets a signed-out value on 401 or 403, and SignOut
    /// returns it to Unknown.
    /// </summary>
    public static Entitlement Current { get; private set; } = Entitlement.Unknown;

    /// <summary>
    /// Sent as previewModuleLabel with sign-in and verify requests.
    /// </summary>
    private const string PackageName = "com.bramemex.valvidor.pharmacy";

    public static async Task<SignInResult> SignInAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        // Checked before any network call, so a build still carrying the placeholder key fails at
        // once with a message instead of a server rejection.
        if (!ApiConfig.HasAppKey)
            return new SignInResult(false, "This build cannot reach our server: it was made without its app key. Please report this - it is a mistake in the build, not in your details.", null);

        try
        {
            using var request = Request(HttpMethod.Post, "/activation/login", new
            {
                email = email.Trim(),
                password,
                installId = Local.Current.InstallId,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                appVersion = ApiConfig.Version,
                previewMode = "1",
                previewModuleLabel = PackageName,
            });
            using var response = await Http.SendAsync(request, cancellationToken);

            LoginResponse? body = null;
            // Error answers may have no JSON body or a different one; a parse failure leaves body
            // null, and the status code decides the message below.
            try { body = await response.Content.ReadFromJsonAsync<LoginResponse>(cancellationToken); }
            catch (Exception) { /* the status code says enough */ }

            if (!string.IsNullOrEmpty(body?.Token))
            {
                var sin = body!.Shop;
                // A token alone is not enough: without a shop that has a sync key the sign-in is
                // refused and no session is written, though the entitlement is still handed back.
                if (sin is null || string.IsNullOrEmpty(sin.SyncKey))
                    return new SignInResult(false, "This account's plan is not a SolleTro plan. Buy or start the pharmacy plan on valvidor.example, then sign in here.", null, body.Entitlement);

                // Missing shop fields get defaults: empty strings for id, name and member name,
                // Owner for role, and an empty permission list.
                var session = new Session(email.Trim(), body.Token, sin.SyncKey, sin.ShopId ?? "", sin.Name ?? "",
                    sin.Role ?? "Owner", sin.MemberName ?? "", sin.BranchId, sin.Permissions ?? new List<string>());
                // The session is saved before Current is set and success returned; exceptions
                // other than network ones are not caught by this method.
                session.Write();
                Current = body.Entitlement ?? Entitlement.Unknown;
                return new SignInResult(true, null, session, Current);
            }

            // Message order is the body's own message, then the entitlement's, then one built from
            // the status; for example a 401 with no message gives the wrong-password text, while a
            // 500 gives the text ending in (500).
            var message = body?.Message ?? body?.Entitlement?.Message;
            if (string.IsNullOrWhiteSpace(message))
                message = response.StatusCode == HttpStatusCode.Unauthorized
                    ? "Wrong email or password."
                    : $"The server could not sign you in ({(int)response.StatusCode}). Please try again.";
            return new SignInResult(false, message, null, body?.Entitlement);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Only HttpRequestException and TaskCanceledException land here; the latter covers
            // both the client timeout and a cancelled token.
            return new SignInResult(false, "Could not reach our server. SolleTro needs the internet - check the connection and try again.", null);
        }
    }

    /// <summary>
    /// Returns false only when the server rejects the token with 401 or 403; every other outcome,
    /// including server errors and any exception, returns true so an offline shop stays signed in.
    /// </summary>
    public static async Task<bool> VerifyAsync(Session session, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/verify", new
            {
                installId = Local.Current.InstallId,
                machineName = Environment.MachineName,
                osVersion = Environment.OSVersion.VersionString,
                appVersion = ApiConfig.Version,
                previewMode = "1",
                previewModuleLabel = PackageName,
            });
            // The saved session's token authenticates this call; Request does not add it.
            request.Headers.Add("Authorization", "Bearer " + session.Token);

            using var response = await Http.SendAsync(request, cancellationToken);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                Current = new Entitlement(false, "SignedOut", null, null, null);
                return false;
            }
            if (!response.IsSuccessStatusCode) return true; // server trouble: keep them signed in

            var body = await response.Content.ReadFromJsonAsync<VerifyResponse>(cancellationToken);
            // When the server hands back a different token, a copy of the session with that token
            // is written; the session object passed in keeps the old token.
            if (!string.IsNullOrEmpty(body?.Token) && body.Token != session.Token)
                (session with { Token = body.Token }).Write();
            // Current changes only when the answer includes an entitlement; otherwise the earlier
            // value stays.
            if (body?.Entitlement is not null) Current = body.Entitlement;
            return true;
        }
        catch (Exception) { return true; } // offline: keep them signed in
    }

    /// <summary>
    /// Tells whether <paramref name="password"/> is this account's sign-in password.
    /// <para>
    /// <c>true</c> when our server accepts it; <c>false</c> when it answers that the password is wrong;
    /// <c>null</c> when this program cannot tell - no network, or any other answer.
    /// </para>
    /// </summary>
    public static async Task<bool?> CheckPasswordAsync(string email, string password)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/password/check", new { email = email.Trim(), password });
            using var response = await Http.SendAsync(request);

            // Checked before IsSuccessStatusCode so that 401 maps to false rather than null.
            if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
            return response.IsSuccessStatusCode ? true : null;
        }
        catch (Exception) { return null; } // no network - let it through
    }

    /// <summary>
    /// Asks our server to send the password-reset code by email. <c>null</c> once sent, otherwise the reason in words.
    /// </summary>
    public static async Task<string?> SendResetCodeAsync(string email)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/otp/send", new { email = email.Trim(), mobile = "" });
            using var response = await Http.SendAsync(request);
            // On failure the server's own wording is preferred, and the screen's fallback text is
            // used only when ErrorOf finds none.
            return response.IsSuccessStatusCode ? null : await ErrorOf(response, "Could not send the code. Please try again.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Could not reach our server. Check the internet and try again.";
        }
    }

    /// <summary>
    /// Sets a new password with the code that came by email. <c>null</c> once it is done, otherwise an explanation.
    /// </summary>
    public static async Task<string?> ResetPasswordAsync(string email, string code, string newPassword)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/password/reset", new { email = email.Trim(), code = code.Trim(), newPassword });
            using var response = await Http.SendAsync(request);
            return response.IsSuccessStatusCode ? null : await ErrorOf(response, "That code is not right, or it has expired.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Could not reach our server. Check the internet and try again.";
        }
    }

    /// <summary>
    /// Moves the account's sign-in number to <paramref name="mobile"/>, confirmed with the current password.
    /// <c>null</c> once it is done, otherwise an explanation.
    /// </summary>
    public static async Task<string?> ChangeMobileAsync(string email, string password, string mobile)
    {
        try
        {
            using var request = Request(HttpMethod.Post, "/activation/account/mobile", new { email = email.Trim(), password, mobile });
            using var response = await Http.SendAsync(request);
            return response.IsSuccessStatusCode ? null : await ErrorOf(response, "Could not change the mobile number.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return "Could not reach our server. Check the internet and try again.";
        }
    }

    /// <summary>Gets the message out of one of our server's bodies, wherever in its shape it happens to be.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage response, string fallback)
    {
        try
        {
            // Top-level error, message, detail and title are tried in that order and the first
            // non-empty string wins; for example {"message":"Expired","title":"Bad"} gives
            // Expired.
            var body = await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
            foreach (var name in new[] { "error", "message", "detail", "title" })
                if (body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    body.TryGetProperty(name, out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var words = text.GetString();
                    if (!string.IsNullOrEmpty(words)) return words!;
                }

            // Validation answers carry their messages per field: {"errors":{"field":["reason"]}}.
            // The first one found is shown; when none give a word the screen's own message is used.
            if (body.ValueKind == System.Text.Json.JsonValueKind.Object &&
                body.TryGetProperty("errors", out var fields))
                foreach (var field in fields.EnumerateObject())
                    foreach (var reason in field.Value.EnumerateArray())
                    {
                        // A field value that is not an array, or a reason that is neither a string
                        // nor null, throws; the catch then returns the fallback even if a later
                        // field had a usable reason.
                        var words = reason.GetString();
                        if (!string.IsNullOrEmpty(words)) return words!;
                    }
        }
        catch (Exception) { /* the status alone will do */ }
        return fallback;
    }

    /// <summary>
    /// Tells the server first when there is a session, then always clears the local session and
    /// resets Current; any failure of the server call is ignored so the local sign-out still
    /// happens.
    /// </summary>
    public static void SignOut(Session? session)
    {
        if (session is not null)
        {
            try
            {
                using var request = Request(HttpMethod.Post, "/activation/sign-out", new { });
                request.Headers.Add("Authorization", "Bearer " + session.Token);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // Synchronous, so it blocks the caller for up to 5 seconds, well under the
                // client's 25 second timeout; the response is disposed at once because nothing in
                // it is used.
                Http.Send(request, cts.Token).Dispose();
            }
            catch { /* signing out locally is what matters */ }
        }

        Session.Clear();
        Current = Entitlement.Unknown;
    }

    /// <summary>
    /// Every request goes to ApiConfig.BaseUrl plus the path, with the body serialized as JSON and
    /// the app key header set; callers own the returned message and dispose it with using.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, ApiConfig.BaseUrl + path)
        {
            Content = JsonContent.Create(body),
        };
        request.Headers.Add("X-App-Key", ApiConfig.AppKey);
        return request;
    }

    /// <summary>
    /// Every field is nullable so that partial or error bodies still deserialize, and SignInAsync
    /// checks Token and Shop.SyncKey before it relies on the rest.
    /// </summary>
    private sealed record LoginResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("entitlement")] Entitlement? Entitlement,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("shop")] LoginShop? Shop = null);

    /// <summary>
    /// Members the answer leaves out default to null, and SignInAsync substitutes its own values
    /// for them.
    /// </summary>
    private sealed record LoginShop(
        [property: JsonPropertyName("shopId")] string? ShopId,
        [property: JsonPropertyName("shopName")] string? Name,
        [property: JsonPropertyName("syncKey")] string? SyncKey,
        [property: JsonPropertyName("role")] string? Role = null,
        [property: JsonPropertyName("branchId")] string? BranchId = null,
        [property: JsonPropertyName("memberName")] string? MemberName = null,
        [property: JsonPropertyName("permissions")] List<string>? Permissions = null);

    /// <summary>
    /// A verify answer may renew the token, the entitlement, both or neither; each is applied only
    /// when present.
    /// </summary>
    private sealed record VerifyResponse(
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("entitlement")] Entitlement? Entitlement);
}
