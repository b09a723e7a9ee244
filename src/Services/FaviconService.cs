/*
 * Fetches a site icon for an http or https URL. It first tries /favicon.ico at the host root, then
 * reads the root page and follows the first link tag whose rel contains icon. Successful images
 * are cached by host name, ignoring case. Failures are not stored, so the next call tries again,
 * and two calls for the same uncached host each do their own fetch.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 사이트 파비콘. 호스트의 /favicon.ico를 먼저 받고, 없으면 첫 페이지의 &lt;link rel="icon"&gt;을 따른다.
/// 호스트별로 결과를 기억한다(실패는 기억하지 않아 다음에 다시 시도).
/// </summary>
public static partial class FaviconService
{
    /// <summary>
    /// One shared client with an 8 second timeout serves every request; the static constructor adds
    /// a browser-like User-Agent to it once.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly ConcurrentDictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    static FaviconService()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
    }

    /// <summary>Null for a non-http(s) URL or when no icon could be loaded.</summary>
    public static async Task<ImageSource?> GetFaviconAsync(string url)
    {
        if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
        if (Cache.TryGetValue(uri.Host, out var hit)) return hit;

        // GetLeftPart with Authority keeps only scheme, host and port, so the page's path and
        // query are dropped and both lookups go to the site root.
        var root = new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
        var icon = await TryLoadAsync(new Uri(root, "favicon.ico"));
        if (icon == null)
        {
            try
            {
                var html = await Http.GetStringAsync(root);
                var m = LinkIcon().Match(html);
                // The href is HTML-decoded and then resolved against the root, so relative paths
                // work and absolute ones are kept.
                if (m.Success && Uri.TryCreate(root, System.Net.WebUtility.HtmlDecode(m.Groups["href"].Value), out var href))
                    icon = await TryLoadAsync(href);
            }
            catch { }
        }
        if (icon != null) Cache[uri.Host] = icon;
        return icon;
    }

    private static async Task<ImageSource?> TryLoadAsync(Uri iconUri)
    {
        try
        {
            var bytes = await Http.GetByteArrayAsync(iconUri);
            if (bytes.Length == 0) return null;
            // ICO files hold several sizes; the largest frame is kept.
            var decoder = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The widest frame is chosen and frozen so the image can be used from another thread.
            // An empty body or any download or decode error gives null.
            var frame = decoder.Frames.OrderByDescending(f => f.PixelWidth).First();
            frame.Freeze();
            return frame;
        }
        catch { return null; }
    }

    /// <summary>
    /// The two alternatives cover rel before href and href before rel, and both capture into the
    /// same href group.
    /// </summary>
    [GeneratedRegex("<link[^>]+rel=[\"'][^\"']*icon[^\"']*[\"'][^>]*href=[\"'](?<href>[^\"']+)[\"']|<link[^>]+href=[\"'](?<href>[^\"']+)[\"'][^>]*rel=[\"'][^\"']*icon[^\"']*[\"']", RegexOptions.IgnoreCase)]
    private static partial Regex LinkIcon();
}
