using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TalkRemind_WPF.Behaviors;

/// <summary>TextBlock에 Attached Property로 적용. 메모 본문 안 URL을 클릭 가능한 Hyperlink로 변환.</summary>
public static class InlineUrlBehavior
{
    // TLD 목록 — 점(.)을 포함한 2단어 TLD 는 별도 리스트로 분리해 순서 보장.
    private static readonly string[] SingleTlds =
    {
        "com", "net", "org", "io", "dev", "ai", "app", "me", "xyz", "info", "biz",
        "site", "tech", "store", "online", "shop", "blog", "news", "media", "tv",
        "cc", "eu", "us", "uk", "de", "fr", "ca", "au", "ru", "cn", "tw", "vn",
        "th", "sg", "my", "id", "in", "br", "mx", "es", "it", "nl", "se", "no",
        "dk", "fi", "pl", "ch", "at", "be", "hk", "nz", "ie", "pt", "gr", "tr",
        "edu", "gov", "mil", "co", "ac", "go", "ne", "or", "re",
    };

    // 점(.)을 포함한 2단어 TLD — 단일 TLD 보다 먼저 매칭되도록 패턴 앞쪽에 둔다.
    private static readonly string[] MultiTlds =
    {
        "co.kr", "go.kr", "ne.kr", "or.kr", "ac.kr", "hs.kr", "ms.kr", "pe.kr",
        "co.jp", "go.jp", "ac.jp", "ne.jp",
        "co.uk", "gov.uk", "ac.uk",
        "com.cn", "gov.cn", "edu.cn",
        "co.in", "gov.in", "ac.in",
    };

    /// <summary>URL 감지 패턴. http(s)://, www., localhost, IPv4, 알려진 TLD 로 끝나는 도메인을 잡는다.
    /// RegexOptions.IgnorePatternWhitespace 로 사용하므로 패턴 안의 공백/개행은 무시된다.</summary>
    public static readonly string UrlRegexPattern = BuildPattern();

    // 한 번만 생성해 URL 유무 판단과 실제 매칭을 같은 패턴으로 공유한다.
    private static readonly Regex _rxUrl = new(
        UrlRegexPattern,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);

    public static Regex RxUrl() => _rxUrl;

    private static string BuildPattern()
    {
        // Labels stop at whitespace, commas, semicolons, colons, quotes and brackets, so trailing
        // punctuation stays outside the link, while Korean and other non-ASCII characters stay
        // inside it.
        string label    = @"[^\s,;:!<>""'\(\)\[\]{}]+";            // 한글 포함 임의 문자
        string labelOpt = @"[^\s,;:!<>""'\(\)\[\]{}]*";            // 0회도 허용
        // 포트는 1~5자리. 65535 를 넘으면 Uri 로 만들 수 없어 링크 없이 글자로 둔다.
        string qualifier = @"(?::\d{1,5})?(?:/" + labelOpt + @")?";
        // Dots are escaped so "co.kr" only matches a literal dot, not any character.
        string multiTld  = string.Join("|", MultiTlds).Replace(".", @"\.");
        string singleTld = string.Join("|", SingleTlds);
        string tld2      = multiTld + "|" + singleTld;

        // (?<![@\w.-]) : 이메일 주소(user@gmail.com)의 도메인 부분 등은 제외.
        // 2단어 TLD(co.kr, go.kr 등)를 단일 TLD 보다 앞에 두어 긴 TLD 를 우선 매칭.
        return
        @"\b(?<![@\w.-])(?:
            https?://" + label + @"|
            www\.[a-zA-Z0-9][-a-zA-Z0-9]*\.[a-zA-Z]{2,}" + qualifier + @"|
            localhost" + qualifier + @"|
            (?:\d{1,3}\.){3}\d{1,3}" + qualifier + @"|
            (?:[a-zA-Z0-9][-a-zA-Z0-9]*\.)+(?:" + tld2 + @")" + qualifier + @"
        )\b";
    }

    /// <summary>https/http 는 그대로 유지, 나머지는 프로토콜 추가(보편적 https, localhost/IP 는 http).</summary>
    public static string ToHref(string rawUrl)
    {
        // A URL that already has a scheme is returned unchanged.
        if (rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return rawUrl;
        if (rawUrl.StartsWith("localhost", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(rawUrl, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}"))
            return "http://" + rawUrl;
        return "https://" + rawUrl;
    }

    // ---------- Attached Property ----------

    /// <summary>TextBlock 에 URL 하이퍼링크 적용 여부.</summary>
    public static readonly DependencyProperty EnableProperty =
        DependencyProperty.RegisterAttached(
            "Enable", typeof(bool), typeof(InlineUrlBehavior),
            new PropertyMetadata(false, OnEnableChanged));

    public static bool GetEnable(DependencyObject obj) => (bool)obj.GetValue(EnableProperty);
    public static void SetEnable(DependencyObject obj, bool value) => obj.SetValue(EnableProperty, value);

    // ---------- 내부 상태 ----------

    /// <summary>갱신 재수행 방지용 플래그.</summary>
    private static readonly DependencyProperty _isProcessingProperty =
        DependencyProperty.RegisterAttached(
            "_IsProcessing", typeof(bool), typeof(InlineUrlBehavior),
            new PropertyMetadata(false));

    /// <summary>PropertyChanged 구독용 DependencyPropertyDescriptor.</summary>
    private static readonly DependencyProperty _descriptorProperty =
        DependencyProperty.RegisterAttached(
            "_Descriptor", typeof(DependencyPropertyDescriptor), typeof(InlineUrlBehavior),
            new PropertyMetadata(null));

    // ---------- 구현 ----------

    private static void OnEnableChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlock is handled; setting Enable on any other element does nothing.
        if (d is not TextBlock tb) return;

        if ((bool)e.NewValue)
        {
            // The Text watcher is attached on Loaded, not here.
            tb.Loaded += OnLoaded;
            return;
        }

        // Turning off detaches a pending Loaded handler and the Text watcher; links already built
        // stay in Inlines.
        tb.Loaded -= OnLoaded;
        RemoveDescriptor(tb);
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBlock tb) return;
        // The Loaded handler is one-shot, and any earlier watcher is removed first, so
        // OnTextChanged is never subscribed twice on the same element.
        tb.Loaded -= OnLoaded;
        RemoveDescriptor(tb);

        // Text 속성 변경 감시 → 변경 시 Inlines 재렌더
        var descriptor = DependencyPropertyDescriptor.FromProperty(
            TextBlock.TextProperty, typeof(TextBlock));
        if (descriptor != null)
        {
            descriptor.AddValueChanged(tb, OnTextChanged);
            // The descriptor is stored on the element so RemoveDescriptor can later unsubscribe
            // exactly this handler.
            tb.SetValue(_descriptorProperty, descriptor);
        }

        RefreshInlines(tb);
    }

    private static void RemoveDescriptor(TextBlock tb)
    {
        if (tb.GetValue(_descriptorProperty) is DependencyPropertyDescriptor prev)
        {
            prev.RemoveValueChanged(tb, OnTextChanged);
            tb.SetValue(_descriptorProperty, null);
        }
    }

    private static void OnTextChanged(object? sender, EventArgs e)
    {
        if (sender is TextBlock tb) RefreshInlines(tb);
    }

    private static void RefreshInlines(TextBlock tb)
    {
        // Rebuilding Inlines changes Text, which calls OnTextChanged again; this flag makes that
        // nested call return instead of recursing.
        if ((bool)tb.GetValue(_isProcessingProperty)) return;

        string? text = tb.Text;
        // Null or empty text leaves the existing Inlines untouched.
        if (string.IsNullOrEmpty(text)) return;

        // URL 이 없으면 Inlines 를 건드리지 않는다.
        MatchCollection matches = _rxUrl.Matches(text);
        if (matches.Count == 0) return;

        tb.SetValue(_isProcessingProperty, true);
        try
        {
            tb.Inlines.Clear();
            int processed = 0;

            foreach (Match m in matches)
            {
                // Plain text between the previous match and this one is kept as a Run.
                if (m.Index > processed)
                    tb.Inlines.Add(new Run(text[processed..m.Index]));

                string raw  = m.Value;
                string href = ToHref(raw);

                if (!Uri.TryCreate(href, UriKind.Absolute, out Uri? uri))
                {
                    tb.Inlines.Add(new Run(raw));
                    processed = m.Index + m.Length;
                    continue;
                }

                // The visible text keeps the raw match, while navigation and the tooltip use the
                // scheme-qualified href.
                var link = new Hyperlink(new Run(raw))
                {
                    NavigateUri = uri,
                    ToolTip     = href,
                };
                // A resource reference, not a fixed brush, so the link colour follows runtime
                // theme changes.
                link.SetResourceReference(TextElement.ForegroundProperty, "LinkBrush");
                link.TextDecorations = TextDecorations.Underline;
                link.Cursor          = Cursors.Hand;

                link.Click += (s, _) =>
                {
                    if (s is Hyperlink l && l.NavigateUri is not null)
                    {
                        try
                        {
                            // On .NET, UseShellExecute must be true for a URL to open in the
                            // default browser rather than be started as an executable.
                            Process.Start(new ProcessStartInfo(l.NavigateUri.AbsoluteUri)
                                          { UseShellExecute = true });
                        }
                        catch { /* 열기 실패는 조용히 넘김 */ }
                    }
                };

                tb.Inlines.Add(link);
                // Matches come in ascending, non-overlapping order, so processed only moves
                // forward.
                processed = m.Index + m.Length;
            }

            if (processed < text.Length)
                tb.Inlines.Add(new Run(text[processed..]));
        }
        finally
        {
            // Runs even if building the links throws, so later text changes are not blocked by a
            // stuck flag.
            tb.SetValue(_isProcessingProperty, false);
        }
    }
}
