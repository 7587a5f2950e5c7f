/*
 * Sends sign-in, registration, upload, delete and logout requests to the sharing server and
 * reports failures through return values rather than exceptions. Every request first passes the
 * base URL through ServerUrlPolicy, then goes out on one static HttpClient with a JSON Accept
 * header, and a Bearer token once the user is signed in. Sign-in and registration share AuthAsync.
 * A failed HTTP status goes through ParseError, and a thrown exception goes through
 * FriendlyNetError, so callers only read Success and Error. Delete and logout report just true or
 * false.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BravaNo.Sharing;

/// <summary>
/// On failure this file always sets Id to 0 and the link fields to null. Id is also 0 when a
/// successful response has no id.
/// </summary>
public record ShareResult(bool Success, long Id, string? PublicUrl, string? DeleteToken, string? ExpiresAt, string? Error);

/// <summary>Outcome of sign-in or registration; Token and Email are set only on success.</summary>
public record AuthResult(bool Success, string? Token, string? Email, string? Error);

/// <summary>
/// Talks to the sharing cloud API for account login and shared-screenshot upload.
/// </summary>
public sealed class ShareClient
{
    /// <summary>
    /// One client serves every instance and call. Its 60-second timeout surfaces as a
    /// TaskCanceledException, which FriendlyNetError reports as the server taking too long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _baseUrl;

    /// <summary>Shown when the configured server URL is not usable.</summary>
    private const string InsecureServerError =
        "The server address must start with https:// — check it in Settings.";

    public ShareClient(string baseUrl)
    {
        // Every path begins with '/', so a base URL ending in '/' would otherwise produce a double
        // slash before "api".
        _baseUrl = baseUrl.TrimEnd('/');
    }

    public Task<AuthResult> LoginAsync(string email, string password)
        => AuthAsync("/api/login", new { email, password, device_name = DeviceName });

    public Task<AuthResult> RegisterAsync(string name, string email, string password)
        => AuthAsync("/api/register", new { name, email, password, device_name = DeviceName });

    /// <summary>Whether the configured server URL may be used.</summary>
    private bool ServerAllowed => ServerUrlPolicy.IsAllowedServerUrl(_baseUrl);

    private async Task<AuthResult> AuthAsync(string path, object body)
    {
        // The policy check comes before the request is built, so a rejected URL never receives the
        // email or password.
        if (!ServerAllowed)
            return new AuthResult(false, null, null, InsecureServerError);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = await Http.SendAsync(req);
            var text = await resp.Content.ReadAsStringAsync();
            // The body is read as text before the status check, so a non-JSON error page still
            // reaches ParseError, which then falls back to the status code.
            if (!resp.IsSuccessStatusCode)
                return new AuthResult(false, null, null, ParseError(text, resp));

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A missing token makes GetProperty throw, and the catch turns that into a failure
            // whose text begins "Sharing failed:". The email is optional and stays null when there
            // is no user object.
            var token = root.GetProperty("token").GetString();
            string? email = null;
            if (root.TryGetProperty("user", out var user) && user.TryGetProperty("email", out var e))
                email = e.GetString();
            return new AuthResult(true, token, email, null);
        }
        catch (Exception ex)
        {
            return new AuthResult(false, null, null, FriendlyNetError(ex));
        }
    }

    public async Task<ShareResult> UploadAsync(byte[] pngBytes, string token,
        CancellationToken ct = default, string fileName = "screenshot.png")
    {
        if (!ServerAllowed)
            return new ShareResult(false, 0, null, null, null, InsecureServerError);
        try
        {
            using var form = new MultipartFormDataContent();
            var fileContent = new ByteArrayContent(pngBytes);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            form.Add(fileContent, "image", fileName);

            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/shares");
            req.Content = form;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The token passed in can cancel both the send and the body read.
            using var resp = await Http.SendAsync(req, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return new ShareResult(false, 0, null, null, null, ParseError(text, resp));

            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // Only public_url is required here. Id falls back to 0, while delete_token and
            // expires_at fall back to null.
            long id = root.TryGetProperty("id", out var idProp) ? idProp.GetInt64() : 0;
            var publicUrl = root.GetProperty("public_url").GetString();
            var deleteToken = root.TryGetProperty("delete_token", out var dtProp) ? dtProp.GetString() : null;
            var expiresAt = root.TryGetProperty("expires_at", out var expProp) ? expProp.GetString() : null;
            return new ShareResult(true, id, publicUrl, deleteToken, expiresAt, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation the caller asked for lands here. A timeout also throws an
            // OperationCanceledException but leaves ct untouched, so it falls through to the next
            // catch.
            return new ShareResult(false, 0, null, null, null, "Upload cancelled.");
        }
        catch (Exception ex)
        {
            return new ShareResult(false, 0, null, null, null, FriendlyNetError(ex));
        }
    }

    /// <summary>
    /// Asks the server to delete a shared image. Returns true if the server accepted
    /// the request (the link is gone, or was already gone).
    /// </summary>
    public async Task<bool> DeleteAsync(string token, long id)
    {
        if (!ServerAllowed)
            return false;
        try
        {
            // The share id goes into the path: id 42 gives "/api/shares/42/delete". A thrown
            // exception returns false, the same as a rejected status.
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/shares/" + id + "/delete");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = await Http.SendAsync(req);
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Revokes the current device token server-side. Best-effort — a network error,
    /// timeout or anything else returns false rather than throwing, because the caller
    /// clears the local token regardless: "sign out" must always win over a hung or
    /// unreachable server.
    /// </summary>
    public async Task<bool> LogoutAsync(string token, CancellationToken ct = default)
    {
        if (!ServerAllowed)
            return false;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/api/logout");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = await Http.SendAsync(req, ct);
            // A 401 counts as done, because the server already refuses the token, which is what
            // logout aims for.
            return resp.IsSuccessStatusCode || resp.StatusCode == System.Net.HttpStatusCode.Unauthorized;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sent as device_name with both sign-in and registration.
    /// </summary>
    private static string DeviceName => Environment.MachineName;

    /// <summary>
    /// Pulls the most useful message out of a JSON error response — either
    /// <c>{"message": "..."}</c> or <c>{"errors": {"field": ["msg"]}}</c>.
    /// </summary>
    private static string ParseError(string json, System.Net.Http.HttpResponseMessage resp)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A field error wins over "message": {"errors":{"email":["taken"]}} gives "taken". A
            // non-string entry or invalid JSON throws into the empty catch, so a 502 HTML page
            // gives "Request failed (502).".
            if (root.TryGetProperty("errors", out var errors) && errors.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in errors.EnumerateObject())
                    if (prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() > 0)
                        return prop.Value[0].GetString() ?? "Request failed.";
            }
            if (root.TryGetProperty("message", out var msg))
                return msg.GetString() ?? "Request failed.";
        }
        catch { }
        return $"Request failed ({(int)resp.StatusCode}).";
    }

    private static string FriendlyNetError(Exception ex)
    {
        // Any other exception, such as a JsonException or a missing token or public_url, shows its
        // raw message after "Sharing failed:", even for sign-in.
        return ex switch
        {
            TaskCanceledException => "The server took too long to respond. Please try again.",
            HttpRequestException => "Could not reach the server. Check your connection and the server URL in Settings.",
            _ => "Sharing failed: " + ex.Message
        };
    }
}
