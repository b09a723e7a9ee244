namespace TalkRemind_WPF.Services;

/// <summary>
/// 셸로 열기 전 URL 검사 — 절대 주소이면서 http/https 스킴이고 호스트가 있는 것만 통과.
/// file:, javascript:, 상대 경로, 빈 값은 거부한다.
/// </summary>
public static class UrlSafety
{
    public static bool IsSafeHttpUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        return (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
               && !string.IsNullOrEmpty(uri.Host);
    }
}
