// Stand-in for the attachment object store (the app's R2UploadService talks to it).
// Files live on disk under ObjectStore:Root (default <temp>/standin-objects), one folder per user.
//   POST   /storage/upload?room=&name=   body = file, Bearer token → {"url"}; over the per-user quota → 413
//          (not for the "uploadadmin" account, which the app exempts)
//   POST   /storage/presign {"url"}      Bearer token (owner) → {"url": object url + ?exp=<unix>&sig=<hmac>}
//   GET    /storage/o/{user}/{room}/{file}  plain url: served; signed url: served until exp
//   DELETE /storage/o/{user}/{room}/{file}  Bearer token (owner) → 204
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

namespace StandIn;

public static class ObjectStoreRoutes
{
    /// <summary>Per-user limit in bytes (ObjectStore:QuotaBytes, default 200 MiB).</summary>
    public static long QuotaBytes { get; set; } = 200L * 1024 * 1024;
    public static long PresignSeconds { get; set; } = 24 * 3600;
    public static string Root { get; set; } = Path.Combine(Path.GetTempPath(), "standin-objects");
    private static readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public static void Map(WebApplication app)
    {
        if (long.TryParse(app.Configuration["ObjectStore:QuotaBytes"], out var q)) QuotaBytes = q;
        if (long.TryParse(app.Configuration["ObjectStore:PresignSeconds"], out var p)) PresignSeconds = p;
        Root = app.Configuration["ObjectStore:Root"] ?? Root;

        app.MapPost("/storage/upload", async (HttpContext ctx) =>
        {
            var user = await Backend.UserIdAsync(ctx);
            if (user == null) return Results.Unauthorized();
            var room = ctx.Request.Query["room"].ToString();
            if (!Guid.TryParse(room, out _) && !IsSafeSegment(room)) return Results.BadRequest();
            var ext = Path.GetExtension(ctx.Request.Query["name"].ToString());
            if (!IsSafeSegment(ext.TrimStart('.'))) ext = "";
            var userDir = Path.Combine(Root, user);
            var key = $"{user}/{room}/{Guid.NewGuid():N}{ext}";
            var path = Path.Combine(Root, key);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The app exempts the account whose ID is "uploadadmin" from its limits; the store does the same.
            var exempt = await IsUploadLimitExemptAsync(user);
            // One file can't be larger than the whole quota (Kestrel answers 413 past this).
            if (ctx.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit) limit.MaxRequestBodySize = exempt ? null : QuotaBytes;
            try { await using var f = File.Create(path); await ctx.Request.Body.CopyToAsync(f); }
            catch { File.Delete(path); throw; }
            var used = new DirectoryInfo(userDir).EnumerateFiles("*", SearchOption.AllDirectories).Sum(fi => fi.Length);
            if (!exempt && used > QuotaBytes)
            {
                File.Delete(path);
                return Results.Json(new { error = "quota_exceeded", used, quota = QuotaBytes }, statusCode: 413);
            }
            return Results.Json(new { url = ObjectUrl(ctx, key) });
        });

        app.MapPost("/storage/presign", async (HttpContext ctx) =>
        {
            var user = await Backend.UserIdAsync(ctx);
            if (user == null) return Results.Unauthorized();
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body);
            var key = KeyOf(body.TryGetProperty("url", out var u) ? u.GetString() : null);
            if (key == null || !key.StartsWith(user + "/") || !File.Exists(Path.Combine(Root, key))) return Results.NotFound();
            var exp = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + PresignSeconds;
            return Results.Json(new { url = $"{ObjectUrl(ctx, key)}?exp={exp}&sig={Sign(key, exp)}" });
        });

        app.MapGet("/storage/o/{**key}", (HttpContext ctx, string key) =>
        {
            if (!IsSafeKey(key)) return Results.NotFound();
            var path = Path.Combine(Root, key);
            if (!File.Exists(path)) return Results.NotFound();
            if (ctx.Request.Query.ContainsKey("sig"))
            {
                if (!long.TryParse(ctx.Request.Query["exp"], out var exp) || exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    || ctx.Request.Query["sig"] != Sign(key, exp))
                    return Results.StatusCode(403);
            }
            if (!new FileExtensionContentTypeProvider().TryGetContentType(path, out var mime)) mime = "application/octet-stream";
            return Results.File(path, mime);
        });

        app.MapDelete("/storage/o/{**key}", async (HttpContext ctx, string key) =>
        {
            var user = await Backend.UserIdAsync(ctx);
            if (user == null) return Results.Unauthorized();
            if (!IsSafeKey(key) || !key.StartsWith(user + "/")) return Results.NotFound();
            var path = Path.Combine(Root, key);
            if (!File.Exists(path)) return Results.NotFound();
            File.Delete(path);
            return Results.NoContent();
        });
    }

    /// <summary>The app's rule (SupabaseService.IsUploadLimitExempt): the e-mail is "uploadadmin@tellator.local", any case.</summary>
    private static async Task<bool> IsUploadLimitExemptAsync(string user) =>
        string.Equals(await Auth.EmailAsync(user), "uploadadmin@tellator.local", StringComparison.OrdinalIgnoreCase);

    private static string ObjectUrl(HttpContext ctx, string key) =>
        $"{ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.PathBase}/storage/o/{key}";

    /// <summary>Key from a full object url (query dropped) or the key itself.</summary>
    private static string? KeyOf(string? urlOrKey)
    {
        if (string.IsNullOrEmpty(urlOrKey)) return null;
        var path = Uri.TryCreate(urlOrKey, UriKind.Absolute, out var uri) ? uri.AbsolutePath : urlOrKey.Split('?')[0];
        var i = path.IndexOf("/storage/o/", StringComparison.Ordinal);
        var key = i >= 0 ? path[(i + "/storage/o/".Length)..] : path.TrimStart('/');
        return IsSafeKey(key) ? key : null;
    }

    private static bool IsSafeSegment(string s) => s.Length > 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    private static bool IsSafeKey(string key)
    {
        var parts = key.Split('/');
        return parts.Length == 3 && parts.All(p => p.Length > 0 && p.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.') && p != "." && p != "..");
    }

    private static string Sign(string key, long exp) =>
        Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes($"{key}\n{exp}"))).ToLowerInvariant();
}
