/*
 * A stub: a small in-memory stand-in for the sharing server that ShareClient talks to, for local
 * runs and tests. It keeps accounts, tokens and shared images in memory only, so everything is gone
 * when it stops. It listens on 127.0.0.1 on the port given as the first argument (5080 if none):
 * dotnet run --project stubs/ShareServer -- 5080
 */
using System.Security.Cryptography;

namespace BravaNo.ShareServer;

/// <summary>The stub sharing server: accounts, tokens and shares held in memory.</summary>
public static class StubShareServer
{
    private sealed record Share(string Owner, byte[] Bytes, DateTimeOffset ExpiresAt);

    /// <summary>Runs the stub until it is stopped, on the port named by the first argument.</summary>
    public static void Main(string[] args) => Build(args.Length > 0 ? int.Parse(args[0]) : 5080).Run();

    /// <summary>Builds the stub bound to http://127.0.0.1:<paramref name="port"/>, not yet started.</summary>
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();

        // All state sits behind one lock; every handler holds it only for quick dictionary work.
        var gate = new object();
        var passwords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, string>();
        var shares = new Dictionary<long, Share>();
        long nextId = 0;

        string NewToken(string email)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20));
            tokens[token] = email;
            return token;
        }

        // The signed-in email for the request's Bearer token, or null.
        string? UserOf(HttpRequest r)
        {
            var h = r.Headers.Authorization.ToString();
            if (!h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            lock (gate) return tokens.GetValueOrDefault(h[7..].Trim());
        }

        app.MapPost("/api/register", async (HttpRequest r) =>
        {
            var b = await ReadJson(r);
            if (Missing(b, "name", "email", "password", "device_name") is { } bad) return bad;
            lock (gate)
            {
                if (passwords.ContainsKey(b["email"]))
                    return Invalid("email", "The email has already been taken.");
                passwords[b["email"]] = b["password"];
                return Results.Json(new { token = NewToken(b["email"]), user = new { email = b["email"] } });
            }
        });

        app.MapPost("/api/login", async (HttpRequest r) =>
        {
            var b = await ReadJson(r);
            if (Missing(b, "email", "password", "device_name") is { } bad) return bad;
            lock (gate)
            {
                if (passwords.GetValueOrDefault(b["email"]) != b["password"])
                    return Results.Json(new { message = "These credentials do not match our records." }, statusCode: 422);
                return Results.Json(new { token = NewToken(b["email"]), user = new { email = b["email"] } });
            }
        });

        app.MapPost("/api/logout", (HttpRequest r) =>
        {
            if (UserOf(r) is null) return Unauthenticated();
            lock (gate) tokens.Remove(r.Headers.Authorization.ToString()[7..].Trim());
            return Results.Json(new { message = "Logged out." });
        });

        app.MapPost("/api/shares", async (HttpRequest r) =>
        {
            if (UserOf(r) is not { } user) return Unauthenticated();
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files["image"] : null;
            if (file is null || file.Length == 0) return Invalid("image", "The image field is required.");
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var share = new Share(user, ms.ToArray(), DateTimeOffset.UtcNow.AddDays(30));
            long id;
            lock (gate) shares[id = ++nextId] = share;
            return Results.Json(new
            {
                id,
                public_url = $"{r.Scheme}://{r.Host}/s/{id}",
                delete_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                expires_at = share.ExpiresAt.ToString("o"),
            });
        });

        app.MapPost("/api/shares/{id:long}/delete", (long id, HttpRequest r) =>
        {
            if (UserOf(r) is not { } user) return Unauthenticated();
            lock (gate)
            {
                // Someone else's share answers the same as a missing one, so ids reveal nothing.
                if (!shares.TryGetValue(id, out var s) || s.Owner != user)
                    return Results.Json(new { message = "Not found." }, statusCode: 404);
                shares.Remove(id);
            }
            return Results.Json(new { message = "Deleted." });
        });

        app.MapGet("/s/{id:long}", (long id) =>
        {
            Share? s;
            lock (gate) s = shares.GetValueOrDefault(id);
            return s is null || s.ExpiresAt < DateTimeOffset.UtcNow
                ? Results.NotFound()
                : Results.Bytes(s.Bytes, "image/png");
        });

        return app;
    }

    // The JSON body as string fields; a body that isn't a JSON object of strings reads as empty.
    private static async Task<Dictionary<string, string>> ReadJson(HttpRequest r)
    {
        try { return await r.ReadFromJsonAsync<Dictionary<string, string>>() ?? new(); }
        catch { return new(); }
    }

    // A 422 naming the first missing or blank field, or null when all are present.
    private static IResult? Missing(Dictionary<string, string> body, params string[] fields)
    {
        foreach (var f in fields)
            if (string.IsNullOrWhiteSpace(body.GetValueOrDefault(f)))
                return Invalid(f, $"The {f.Replace('_', ' ')} field is required.");
        return null;
    }

    private static IResult Invalid(string field, string error) => Results.Json(
        new { message = "The given data was invalid.", errors = new Dictionary<string, string[]> { [field] = [error] } },
        statusCode: 422);

    private static IResult Unauthenticated() => Results.Json(new { message = "Unauthenticated." }, statusCode: 401);
}
