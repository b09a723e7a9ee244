/*
 * Builds a LinkPreview from a page's meta tags. FetchAsync caches the task for each exact URL
 * string, so concurrent callers share one request, and the outcome, including a null result, is
 * reused by later calls. FetchCoreAsync reads the page only when the status is successful and the
 * content type mentions html. It then takes title, description and image through the local Meta
 * helper, falling back to the title element when no title meta exists. Any exception yields null.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 링크 미리보기: 페이지 HTML 앞부분에서 og:title / og:description / og:image (없으면 &lt;title&gt;,
/// meta description)를 읽는다. 주소별로 한 번만 가져온다.
/// </summary>
public static class LinkPreviewService
{
    private static readonly HttpClient _http = CreateClient();
    private static readonly ConcurrentDictionary<string, Task<LinkPreview?>> _cache = new();
    private static readonly Regex _metaRx = new(@"<meta\s[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Captures name=value pairs whose value is in double or single quotes; unquoted values are not
    /// matched.
    /// </summary>
    private static readonly Regex _attrRx = new(@"(?<k>[\w:-]+)\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.Compiled);
    private static readonly Regex _titleRx = new(@"<title[^>]*>(?<t>.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
        return c;
    }

    public static Task<LinkPreview?> FetchAsync(string url) => _cache.GetOrAdd(url, FetchCoreAsync);

    private static async Task<LinkPreview?> FetchCoreAsync(string url)
    {
        try
        {
            // ResponseHeadersRead lets the status and content type be checked before the body is
            // read.
            using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentType?.MediaType?.Contains("html") != true) return null;
            var html = await resp.Content.ReadAsStringAsync();
            // The whole body is read, but only its first 512 K characters are scanned.
            if (html.Length > 512 * 1024) html = html[..(512 * 1024)];
            string Meta(params string[] keys)
            {
                // Returns the trimmed, decoded content of the first meta tag in document order
                // whose property or name equals any of the keys, so key order in the call is not a
                // priority. Keys must be lower case because names are lowered before comparing.
                // Returns "" when no tag matches.
                foreach (Match m in _metaRx.Matches(html))
                {
                    string? name = null, content = null;
                    foreach (Match a in _attrRx.Matches(m.Value))
                    {
                        var k = a.Groups["k"].Value.ToLowerInvariant();
                        if (k is "property" or "name") name = a.Groups["v"].Value.ToLowerInvariant();
                        else if (k == "content") content = a.Groups["v"].Value;
                    }
                    if (name != null && content != null && Array.IndexOf(keys, name) >= 0) return WebUtility.HtmlDecode(content).Trim();
                }
                return "";
            }
            var title = Meta("og:title", "twitter:title");
            if (title.Length == 0 && _titleRx.Match(html) is { Success: true } t) title = WebUtility.HtmlDecode(t.Groups["t"].Value).Trim();
            var image = Meta("og:image", "twitter:image");
            // A relative image path is resolved against the page URL, and an absolute one is kept
            // as it is.
            if (image.Length > 0 && Uri.TryCreate(new Uri(url), image, out var abs)) image = abs.ToString();
            return new LinkPreview
            {
                Url = url,
                Title = title,
                Description = Meta("og:description", "description", "twitter:description"),
                ImageUrl = image,
                Domain = new Uri(url).Host,
            };
        }
        catch { return null; }
    }
}
