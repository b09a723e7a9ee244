/*
 * Sends text read by local OCR to a configured proxy endpoint and returns the corrected version.
 * Configure must run first to set the base URL and a token callback. CorrectAsync then posts the
 * text with a bearer token, and falls back to the input text whenever the reply has no usable
 * correction.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 오인식 보정 — 로컬 OCR이 뱉은 글자를 LLM으로 교정.
/// </summary>
public static class OcrCorrectionService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static string _proxyUrl = "";
    private static Func<string>? _tokenProvider;

    public static void Configure(string proxyUrl, Func<string> tokenProvider)
    {
        // Trailing slashes are dropped so that appending "/ocr-fix" gives a single separator.
        _proxyUrl = proxyUrl.TrimEnd('/');
        _tokenProvider = tokenProvider;
    }

    public static bool IsAvailable => !string.IsNullOrWhiteSpace(_proxyUrl);

    public static async Task<string> CorrectAsync(string rawText, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_proxyUrl))
            throw new InvalidOperationException("AI 보정이 구성되지 않았습니다.");
        // Blank input is returned unchanged, before any token lookup or request.
        if (string.IsNullOrWhiteSpace(rawText)) return rawText;

        var token = _tokenProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("로그인이 필요합니다.");

        using var req = new HttpRequestMessage(HttpMethod.Post, _proxyUrl + "/ocr-fix");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(JsonSerializer.Serialize(new { text = rawText }), Encoding.UTF8, "application/json");

        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("AI 보정 요청이 거부되었습니다.");

        using var doc = JsonDocument.Parse(body);
        var corrected = doc.RootElement.TryGetProperty("corrected", out var el) ? el.GetString() : null;
        // A missing or blank "corrected" property returns the original text rather than an empty
        // string.
        return string.IsNullOrWhiteSpace(corrected) ? rawText : corrected.Trim();
    }
}
