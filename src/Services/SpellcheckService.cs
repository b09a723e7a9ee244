/*
 * Sends text to a configured proxy's spellcheck endpoint with a bearer token and caches each
 * result by its trimmed text for the life of the process. Configure must run first; until it sets
 * a non-blank URL, CheckAsync throws. A semaphore lets one fetch run at a time. Every failure (no
 * token, a send error, a non-success status or a reply without corrected text) surfaces as
 * SpellcheckLimitException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace TalkRemind_WPF.Services;

public sealed record SpellcheckResult(string Corrected, string Summary);

public sealed class SpellcheckLimitException : Exception
{
    public SpellcheckLimitException() : base("사용량 제한에 도달했습니다.") { }
}

public static class SpellcheckService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static string _proxyUrl = "";
    private static readonly Dictionary<string, SpellcheckResult> _cache = new();
    private static readonly SemaphoreSlim _lock = new(1, 1);
    private static Func<string?>? _tokenProvider;

    public static void Configure(string proxyUrl, Func<string?> tokenProvider)
    {
        // Trailing slashes are trimmed so that a base ending in "/" still gives exactly one slash
        // before "spellcheck".
        _proxyUrl = proxyUrl.TrimEnd('/');
        _tokenProvider = tokenProvider;
    }

    public static async Task<SpellcheckResult> CheckAsync(string text, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_proxyUrl) || string.IsNullOrWhiteSpace(text))
            throw new SpellcheckLimitException();

        string key = text.Trim();
        // A cache hit returns without waiting on the semaphore.
        if (_cache.TryGetValue(key, out SpellcheckResult? cached)) return cached;

        await _lock.WaitAsync(ct);
        try
        {
            // Checked again under the lock, so a caller that waited while another fetched the same
            // text gets that result instead of sending a second request.
            if (_cache.TryGetValue(key, out cached)) return cached;
            var result = await FetchAsync(key, ct);
            // Only successful results are cached; a throwing fetch leaves no entry, so the next
            // call tries again.
            _cache[key] = result;
            return result;
        }
        finally { _lock.Release(); }
    }

    private static async Task<SpellcheckResult> FetchAsync(string text, CancellationToken ct)
    {
        // The token is read at each fetch rather than at Configure, so a token that changes later
        // is picked up.
        string? token = _tokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token)) throw new SpellcheckLimitException();

        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_proxyUrl}/spellcheck");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(new { text }), Encoding.UTF8, "application/json");

        HttpResponseMessage resp;
        // Any send failure, including cancellation through ct, is turned into
        // SpellcheckLimitException.
        try { resp = await _http.SendAsync(req, ct); }
        catch { throw new SpellcheckLimitException(); }

        if (!resp.IsSuccessStatusCode) throw new SpellcheckLimitException();

        try
        {
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            string corrected = root.TryGetProperty("corrected", out var c) ? c.GetString() ?? "" : "";
            string summary = root.TryGetProperty("summary", out var s) ? s.GetString() ?? "" : "";
            // A missing, null or blank "corrected" counts as a failed reply: the throw lands in
            // the catch below. An empty summary is accepted.
            if (string.IsNullOrWhiteSpace(corrected)) throw new InvalidOperationException();
            return new SpellcheckResult(corrected, summary);
        }
        catch { throw new SpellcheckLimitException(); }
    }
}
