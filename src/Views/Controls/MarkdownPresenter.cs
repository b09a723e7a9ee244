/*
 * Turns a markdown string into a stack of WPF text elements and rebuilds it whenever Markdown,
 * PlainMode or BaseFontSize changes. Render either puts the raw string into one reused TextBlock
 * in plain mode, or clears the shared _root panel and lets RenderBlocks walk the lines.
 * RenderBlocks hands each block kind to an Add* method that appends one child to _root.
 * Paragraphs, headers, quotes and list items pass through AddInlines, which splits text into code,
 * link, bold and italic runs with ParseInlines and FindEarliest, recursing into link, bold and
 * italic text. Colors are dynamic resource references, so they follow resource changes without a
 * re-render, and link clicks open only absolute http or https addresses.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace TalkRemind_WPF.Views.Controls;

/// <summary>
/// غلاف Markdown خفيف (بدون تبعيات خارجية) يُحوّل نص المساعد إلى عناصر WPF:
/// عناوين (#..######) ، **غامق** *مائل* __مائل2__ `كود` [رابط](url) ،
/// قوائم نقطية/مرقّمة ، اقتباسات (>) وكتل أكواد ```مسوّرة```.
/// </summary>
public sealed class MarkdownPresenter : ContentControl
{
    /// <summary>
    /// Shared by fenced code blocks and inline code runs.
    /// </summary>
    static readonly FontFamily MonoFont = new("Consolas");

    /// <summary>
    /// Changing any of the three properties calls Render, which rebuilds the whole element tree;
    /// the defaults are an empty string, false and 14.
    /// </summary>
    public static readonly DependencyProperty MarkdownProperty =
        DependencyProperty.Register(nameof(Markdown), typeof(string), typeof(MarkdownPresenter),
            new PropertyMetadata("", OnRenderPropChanged));

    /// <summary>نص خام بلا تحليل markdown — للرجوع السريع (للعودة إلى النسخة الخفيفة).</summary>
    public static readonly DependencyProperty PlainModeProperty =
        DependencyProperty.Register(nameof(PlainMode), typeof(bool), typeof(MarkdownPresenter),
            new PropertyMetadata(false, OnRenderPropChanged));

    /// <summary>
    /// Read when elements are created, so headers and code blocks derive their sizes from it during
    /// each render.
    /// </summary>
    public static readonly DependencyProperty BaseFontSizeProperty =
        DependencyProperty.Register(nameof(BaseFontSize), typeof(double), typeof(MarkdownPresenter),
            new PropertyMetadata(14.0, OnRenderPropChanged));

    // ── Regexes (مترجمة لتقليل التكلفة) ──
    static readonly Regex RxFenceOpen  = new(@"^\s*```(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// A closing fence allows only whitespace after the backticks, while the opening pattern
    /// captures the rest of the line as a language label.
    /// </summary>
    static readonly Regex RxFenceClose = new(@"^\s*```\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Needs one to six hashes at column 0 followed by whitespace, so "#title" and "####### x" both
    /// fall through to paragraph text.
    /// </summary>
    static readonly Regex RxHeader     = new(@"^(#{1,6})\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Leading whitespace is allowed, and at most one space after the marker is stripped.
    /// </summary>
    static readonly Regex RxQuote      = new(@"^\s*>\s?", RegexOptions.Compiled);
    /// <summary>
    /// Group 2 succeeds only for numbered markers, which is how ordered items are told apart; group
    /// 3 is the item text.
    /// </summary>
    static readonly Regex RxListItem   = new(@"^\s*([-*]|(\d+)\.)\s+(.*)$", RegexOptions.Compiled);
    static readonly Regex RxListAny    = new(@"^\s*([-*]|\d+\.)\s+", RegexOptions.Compiled);
    /// <summary>
    /// Backticks cannot nest, and empty pairs never match.
    /// </summary>
    static readonly Regex RxCode       = new(@"`([^`]+)`", RegexOptions.Compiled);
    static readonly Regex RxBold1      = new(@"\*\*(.+?)\*\*", RegexOptions.Compiled);
    static readonly Regex RxBold2      = new(@"__(.+?)__", RegexOptions.Compiled);
    static readonly Regex RxItalic1    = new(@"\*(.+?)\*", RegexOptions.Compiled);
    static readonly Regex RxItalic2    = new(@"_(.+?)_", RegexOptions.Compiled);
    /// <summary>
    /// The address stops at the first ')', so an address that contains one is cut short.
    /// </summary>
    static readonly Regex RxLink       = new(@"\[([^\]]+)\]\(([^)]+)\)", RegexOptions.Compiled);

    public MarkdownPresenter()
    {
        // Keeps the presenter itself from taking keyboard focus.
        Focusable = false;
        // Field initializers run before this body, so _root already exists here.
        Content = _root;
    }

    public string Markdown
    {
        get => (string)GetValue(MarkdownProperty);
        set => SetValue(MarkdownProperty, value);
    }

    public bool PlainMode
    {
        get => (bool)GetValue(PlainModeProperty);
        set => SetValue(PlainModeProperty, value);
    }

    public double BaseFontSize
    {
        get => (double)GetValue(BaseFontSizeProperty);
        set => SetValue(BaseFontSizeProperty, value);
    }

    /// <summary>
    /// The cast holds because all three properties are registered with this class as owner.
    /// </summary>
    static void OnRenderPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((MarkdownPresenter)d).Render();

    /// <summary>
    /// Reused across renders; only its children are replaced. _plainBlock is created on the first
    /// plain render and kept afterwards.
    /// </summary>
    readonly StackPanel _root = new();
    TextBlock? _plainBlock;

    void Render()
    {
        // SetValue can store null, so null is treated as empty text.
        var md = Markdown ?? "";
        if (PlainMode)
        {
            _plainBlock ??= NewTextBlock();
            _plainBlock.Inlines.Clear();
            _plainBlock.Text = md;
            // Reassigns Content only when switching modes.
            if (!ReferenceEquals(Content, _plainBlock)) Content = _plainBlock;
            return;
        }

        // Leaving plain mode restores the block panel, and _plainBlock is kept for a later switch
        // back.
        if (!ReferenceEquals(Content, _root)) Content = _root;
        // Every render discards all children and rebuilds them; there is no incremental update.
        _root.Children.Clear();
        if (md.Length == 0) return;
        RenderBlocks(md);
    }

    /// <summary>
    /// Font size is captured at creation, and callers may override margins, weight or foreground
    /// afterwards.
    /// </summary>
    TextBlock NewTextBlock()
    {
        var tb = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = BaseFontSize
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return tb;
    }

    // ── محلل بلوكات سطر-سطر (العناوين/القوائم/الاقتباسات/الكود) ──
    void RenderBlocks(string md)
    {
        // Normalizes all line endings, e.g. "a\r\nb\rc" splits into "a", "b", "c".
        var lines = md.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        int i = 0;
        int n = lines.Length;
        // Each branch consumes at least one line. A line reaching the paragraph loop has already
        // failed every block test, so that loop always takes it, and the outer loop ends.
        while (i < n)
        {
            var line = lines[i];

            // كتلة كود مسوّرة
            var fenceOpen = RxFenceOpen.Match(line);
            if (fenceOpen.Success)
            {
                // Text after the backticks is the label, e.g. "```csharp" gives "csharp".
                var lang = fenceOpen.Groups[1].Value.Trim();
                var sb = new StringBuilder();
                i++;
                // Without a closing fence, every remaining line becomes part of the code block.
                while (i < n && !RxFenceClose.IsMatch(lines[i]))
                {
                    sb.Append(lines[i]).Append('\n');
                    i++;
                }
                // Skips the closing line only when one was found.
                if (i < n) i++; // تخطَّ سطر الإغلاق
                // TrimEnd drops the last appended newline and also any trailing empty lines inside
                // the fence.
                AddCodeBlock(lang, sb.ToString().TrimEnd('\n'));
                continue;
            }

            // سطر فارغ
            if (string.IsNullOrWhiteSpace(line)) { i++; continue; }

            // عنوان
            var hMatch = RxHeader.Match(line);
            if (hMatch.Success)
            {
                // The hash count is the level, e.g. "### Notes" gives level 3 and text "Notes".
                AddHeader(hMatch.Groups[1].Value.Length, hMatch.Groups[2].Value);
                i++;
                continue;
            }

            // اقتباس (متتالي)
            if (RxQuote.IsMatch(line))
            {
                // Each quote line has one marker stripped, so ">>x" keeps ">x" as literal text.
                var qLines = new List<string>();
                while (i < n && RxQuote.IsMatch(lines[i]))
                {
                    qLines.Add(RxQuote.Replace(lines[i], ""));
                    i++;
                }
                AddBlockquote(qLines);
                continue;
            }

            // قائمة (متتالية — نقطية/مرقّمة)
            if (RxListAny.IsMatch(line))
            {
                // No is 0 for bullet items.
                var items = new List<(string Text, bool Ordered, int No)>();
                while (i < n && RxListAny.IsMatch(lines[i]))
                {
                    // RxListItem always matches where RxListAny did, since its trailing group
                    // accepts any rest of the line.
                    var m = RxListItem.Match(lines[i]);
                    bool ordered = m.Groups[2].Success;
                    // The number is shown as written, not renumbered: two "1." lines both show
                    // "1.". A digit run too large for int leaves it at 0.
                    int.TryParse(m.Groups[2].Value, out var no);
                    items.Add((m.Groups[3].Value, ordered, ordered ? no : 0));
                    i++;
                }
                AddList(items);
                continue;
            }

            // فقرة — أسطر متتالية غير فارغة غير بادئة بعلامة بلوك
            var para = new List<string>();
            // A paragraph ends at a blank line or at any line that starts another block, so a
            // header right after text needs no blank line.
            while (i < n && !string.IsNullOrWhiteSpace(lines[i]) &&
                   !RxFenceOpen.IsMatch(lines[i]) &&
                   !RxHeader.IsMatch(lines[i]) &&
                   !RxQuote.IsMatch(lines[i]) &&
                   !RxListAny.IsMatch(lines[i]))
            {
                para.Add(lines[i]);
                i++;
            }
            // Lines are joined with spaces, so single line breaks inside a paragraph are not kept.
            AddParagraph(string.Join(" ", para));
        }
    }

    void AddParagraph(string text)
    {
        var tb = NewTextBlock();
        tb.Margin = new Thickness(0, 0, 0, 8);
        AddInlines(tb, text);
        _root.Children.Add(tb);
    }

    void AddHeader(int level, string text)
    {
        var tb = NewTextBlock();
        tb.FontWeight = FontWeights.Bold;
        // Adds 6, 4 and 2 points for levels 1 to 3 and 1 for deeper levels; with base 14, level 1
        // is 20 and level 4 is 15.
        double scale = level switch { 1 => 6, 2 => 4, 3 => 2, _ => 1 };
        tb.FontSize = BaseFontSize + scale;
        // Levels 1 and 2 get more space above them than deeper levels.
        tb.Margin = new Thickness(0, level <= 2 ? 8 : 5, 0, 4);
        AddInlines(tb, text);
        _root.Children.Add(tb);
    }

    void AddBlockquote(List<string> qLines)
    {
        var tb = NewTextBlock();
        // Replaces the TextBrush reference set by NewTextBlock.
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        // Consecutive quote lines render as one wrapped block.
        AddInlines(tb, string.Join(" ", qLines));
        var border = new Border
        {
            BorderThickness = new Thickness(3, 0, 0, 0),
            Padding = new Thickness(10, 2, 0, 2),
            Margin = new Thickness(0, 0, 0, 8),
            Child = tb
        };
        // Only the left edge has thickness, drawing a bar beside the quote.
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        _root.Children.Add(border);
    }

    void AddList(List<(string Text, bool Ordered, int No)> items)
    {
        var host = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var it in items)
        {
            // A fixed 24-pixel column holds the right-aligned marker, and the star column takes
            // the remaining width for the text.
            var row = new Grid { Margin = new Thickness(2, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var bullet = NewTextBlock();
            bullet.Text = it.Ordered ? $"{it.No}." : "•";
            bullet.TextWrapping = TextWrapping.NoWrap;
            bullet.HorizontalAlignment = HorizontalAlignment.Right;
            bullet.Margin = new Thickness(0, 0, 6, 0);
            Grid.SetColumn(bullet, 0);
            var tb = NewTextBlock();
            AddInlines(tb, it.Text);
            Grid.SetColumn(tb, 1);
            row.Children.Add(bullet);
            row.Children.Add(tb);
            host.Children.Add(row);
        }
        _root.Children.Add(host);
    }

    void AddCodeBlock(string lang, string code)
    {
        var sp = new StackPanel();
        // The label row appears only when the fence named a language.
        if (!string.IsNullOrEmpty(lang))
        {
            var langTb = new TextBlock
            {
                Text = lang,
                FontSize = System.Math.Max(10, BaseFontSize - 3),
                Margin = new Thickness(0, 0, 0, 4)
            };
            langTb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            sp.Children.Add(langTb);
        }
        // NoWrap together with the horizontal scroller keeps long code lines intact instead of
        // wrapping them.
        var tb = new TextBlock
        {
            Text = code,
            FontFamily = MonoFont,
            FontSize = System.Math.Max(10, BaseFontSize - 1),
            TextWrapping = TextWrapping.NoWrap
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = tb
        };
        var border = new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 2, 0, 8),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = sp
        };
        border.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
        // Added after the label, so the label sits above the code.
        sp.Children.Add(scroll);
        _root.Children.Add(border);
    }

    // ── محلل داخلي (code/روابط/غامق/مائل) ──
    void AddInlines(TextBlock tb, string text)
    {
        foreach (var inline in ParseInlines(text ?? ""))
            tb.Inlines.Add(inline);
    }

    enum TokenKind { Code, Bold, Italic, Link }

    /// <summary>
    /// المطابقة الأقرب موضعاً تفوز، وعند تساوي الموضع فالأولوية لأطول/أكثر تحديداً
    /// (كود > رابط > غامق > مائل) لمنع اختلاط العلامات داخل بعضها.
    /// </summary>
    static Match? FindEarliest(string text, int start, out TokenKind kind)
    {
        Match? best = null;
        int bestRank = int.MaxValue;
        TokenKind bestKind = TokenKind.Code;

        // Updates the captured best, bestKind and bestRank in place.
        void Consider(Match m, TokenKind k, int rank)
        {
            if (!m.Success) return;
            if (best is null || m.Index < best.Index ||
                (m.Index == best.Index && rank < bestRank))
            {
                best = m; bestKind = k; bestRank = rank;
            }
        }

        // Each token costs six regex scans from start onward.
        Consider(RxCode.Match(text, start), TokenKind.Code, 0);
        Consider(RxLink.Match(text, start), TokenKind.Link, 1);
        Consider(RxBold1.Match(text, start), TokenKind.Bold, 2);
        Consider(RxBold2.Match(text, start), TokenKind.Bold, 3);
        Consider(RxItalic1.Match(text, start), TokenKind.Italic, 4);
        Consider(RxItalic2.Match(text, start), TokenKind.Italic, 5);

        kind = bestKind;
        return best;
    }

    /// <summary>
    /// Repeatedly finds the earliest token, emits the plain text before it as a Run, then the
    /// token's element, and continues after the match. Bold, italic and link text are parsed again
    /// recursively; code text is kept literal.
    /// </summary>
    List<Inline> ParseInlines(string text)
    {
        var result = new List<Inline>();
        int pos = 0;

        while (pos < text.Length)
        {
            var match = FindEarliest(text, pos, out var kind);
            if (match is null)
            {
                // No token remains, so the rest becomes one plain run.
                result.Add(new Run(text[pos..]));
                break;
            }
            if (match.Index > pos)
                result.Add(new Run(text[pos..match.Index]));

            switch (kind)
            {
                case TokenKind.Code:
                    var cRun = new Run(match.Groups[1].Value) { FontFamily = MonoFont };
                    cRun.SetResourceReference(TextElement.BackgroundProperty, "PanelBrush");
                    result.Add(cRun);
                    break;

                case TokenKind.Bold:
                    var bold = new Bold();
                    foreach (var inner in ParseInlines(match.Groups[1].Value))
                        bold.Inlines.Add(inner);
                    result.Add(bold);
                    break;

                case TokenKind.Italic:
                    var italic = new Italic();
                    foreach (var inner in ParseInlines(match.Groups[1].Value))
                        italic.Inlines.Add(inner);
                    result.Add(italic);
                    break;

                case TokenKind.Link:
                    var url = match.Groups[2].Value;
                    // The address is stored in Tag and read back by the handler, so the static
                    // lambda needs no captured state.
                    var hlink = new Hyperlink { Tag = url };
                    foreach (var inner in ParseInlines(match.Groups[1].Value))
                        hlink.Inlines.Add(inner);
                    hlink.SetResourceReference(TextElement.ForegroundProperty, "PrimaryBrush");
                    hlink.Cursor = Cursors.Hand;
                    hlink.Click += static (s, _) =>
                        OpenUrl((s as Hyperlink)?.Tag as string);
                    result.Add(hlink);
                    break;
            }

            // Every pattern matches at least three characters, so pos always advances.
            pos = match.Index + match.Length;
        }
        return result;
    }

    static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        if (!System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var uri) ||
            (uri.Scheme != System.Uri.UriSchemeHttp && uri.Scheme != System.Uri.UriSchemeHttps))
            return;
        try
        {
            // UseShellExecute مطلوب لفتح المتصفح الافتراضي في .NET
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.Exception)
        {
            /* تجاهُل فشل فتح الرابط بصمت */
        }
    }
}
