/*
 * Sends a Markdown document and a free-text instruction to a configured proxy's /md-edit endpoint
 * and returns the edited text. Configure must run first to set the base URL and a token callback,
 * and EditAsync reads both on every call, so a later Configure changes the requests that follow.
 * Missing setup, missing input and rejected HTTP replies surface as InvalidOperationException. A
 * successful reply that the proxy marks as not ok comes back as an EditResult carrying a reason.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
namespace TalkRemind_WPF.Services
{
    public static class MarkdownAiService
    {
        /// <summary>
        /// One client is shared by all calls; the 120-second timeout caps each request on top of
        /// the caller's cancellation token.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };
        private static string _proxyUrl = "";
        private static Func<string?>? _tokenProvider;
        public static void Configure(string proxyUrl, Func<string?> tokenProvider)
        {
            // Trailing slashes are trimmed so appending "/md-edit" never produces a double slash.
            _proxyUrl = proxyUrl.TrimEnd('/');
            _tokenProvider = tokenProvider;
        }
        public static bool IsAvailable => !string.IsNullOrWhiteSpace(_proxyUrl);
        public readonly record struct EditResult(bool Ok, string? Content, string? Reason);
        public static async Task<EditResult> EditAsync(string content, string instruction,
            System.Threading.CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(_proxyUrl)) throw new InvalidOperationException("AI 편집이 구성되지 않았습니다.");
            if (string.IsNullOrWhiteSpace(instruction)) throw new InvalidOperationException("요청 내용을 입력하세요.");
            // The token is fetched on every call, so a refreshed or cleared login takes effect
            // without reconfiguring; a missing callback counts as no token.
            var token = _tokenProvider?.Invoke();
            if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("로그인이 필요합니다.");
            using var req = new HttpRequestMessage(HttpMethod.Post, _proxyUrl + "/md-edit");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(
                JsonSerializer.Serialize(new { content, instruction }),
                Encoding.UTF8, "application/json");
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
            {
                // Error bodies may not be JSON; a parse failure or a missing "error" field falls
                // back to a generic message.
                string? err = null;
                try
                {
                    using var d0 = JsonDocument.Parse(body);
                    if (d0.RootElement.TryGetProperty("error", out var ev)) err = ev.GetString();
                }
                catch { }
                throw new InvalidOperationException(err ?? "AI 편집 요청이 거부되었습니다.");
            }
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Only a literal JSON true counts as success, and a missing content field becomes an
            // empty string rather than null.
            if (root.TryGetProperty("ok", out var okP) && okP.ValueKind == JsonValueKind.True)
            {
                var c = root.TryGetProperty("content", out var cP) ? cP.GetString() : null;
                return new EditResult(true, c ?? "", null);
            }
            // A not-ok reply with a blank reason gets a default message, so Reason is never empty
            // on failure.
            var reason = root.TryGetProperty("reason", out var rp) ? rp.GetString() : null;
            return new EditResult(false, null,
                string.IsNullOrWhiteSpace(reason) ? "문서 편집 요청만 처리할 수 있습니다." : reason);
        }
    }
}
