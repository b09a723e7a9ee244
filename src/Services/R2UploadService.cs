using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 첨부 파일 저장소(객체 저장소) 클라이언트. 저장소 주소는 설정(BaseUrl), 요청은 로그인 세션 토큰으로 인증한다.
///   POST {base}/upload?room=&amp;name=  (본문=파일) → {"url"}   (용량 초과 시 413 → StorageQuotaExceededException)
///   POST {base}/presign {"url"}                   → {"url"}   (만료 시각 exp 가 붙은 공유 링크)
///   DELETE {파일 url}
/// 돌려받은 파일 url 은 암호화된 메모 본문(AttachmentInfo)에 들어가고, 그대로 내려받을 수 있다.
/// </summary>
public static partial class R2UploadService
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private static HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        var token = Token;
        if (!string.IsNullOrEmpty(token)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    public static async Task<string> UploadAsync(string filePath, string roomId, string mime, CancellationToken ct = default)
    {
        await using var file = File.OpenRead(filePath);
        var url = $"{BaseUrl.TrimEnd('/')}/upload?room={Uri.EscapeDataString(roomId)}&name={Uri.EscapeDataString(Path.GetFileName(filePath))}";
        using var req = Request(HttpMethod.Post, url);
        req.Content = new StreamContent(file);
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime);
        using var resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.RequestEntityTooLarge)
            throw new StorageQuotaExceededException(await resp.Content.ReadAsStringAsync(ct));
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<JsonElement>(ct)).GetProperty("url").GetString()!;
    }

    /// <summary>만료 시각(exp)이 붙은 공유 링크. 저장소가 모르는 파일이면 null.</summary>
    public static async Task<string?> PresignAsync(string urlOrKey)
    {
        using var req = Request(HttpMethod.Post, $"{BaseUrl.TrimEnd('/')}/presign");
        req.Content = JsonContent.Create(new { url = urlOrKey });
        using var resp = await _http.SendAsync(req);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return (await resp.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString();
    }

    /// <summary>저장소의 파일이 아니면(다른 주소) 아무것도 하지 않는다 — 세션 토큰을 밖으로 보내지 않는다.</summary>
    public static async Task DeleteAsync(string url)
    {
        if (!url.StartsWith(BaseUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)) return;
        using var req = Request(HttpMethod.Delete, url);
        using var resp = await _http.SendAsync(req);
        if (resp.StatusCode != HttpStatusCode.NotFound) resp.EnsureSuccessStatusCode();
    }
}
