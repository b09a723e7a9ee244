/*
 * A TextBlock that rebuilds its inlines whenever Text changes, splitting the text into plain runs
 * and clickable hyperlinks at every match of the URL regex shared with InlineUrlBehavior. Each
 * match is turned into an href by InlineUrlBehavior.ToHref, and matches that don't form an
 * absolute URI stay as plain text. Clicking a link opens its address through the shell.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TalkRemind_WPF.Behaviors;

/// <summary>
/// TextBlock يجعل روابط http/https وwww قابلة للضغط داخل نص الرسالة.
/// استخدم هذا في العرض فقط؛ لا تتغير قيمة الرسالة المحفوظة في قاعدة البيانات.
/// </summary>
public class UrlAwareTextBlock : TextBlock
{
    /// <summary>
    /// Set while the inlines are rebuilt, so a Text change raised during the rebuild doesn't start
    /// another rebuild.
    /// </summary>
    private bool _isProcessing;
    private static readonly Regex _rxUrl = InlineUrlBehavior.RxUrl();

    static UrlAwareTextBlock()
    {
        // Overriding the Text metadata routes every Text change, including bound ones, into
        // RefreshInlines.
        TextProperty.OverrideMetadata(
            typeof(UrlAwareTextBlock),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.None,
                OnTextChangedCallback));
    }

    private static void OnTextChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var tb = (UrlAwareTextBlock)d;
        if (tb._isProcessing) return;
        RefreshInlines(tb);
    }

    private static void RefreshInlines(UrlAwareTextBlock tb)
    {
        var raw = tb.Text;
        // Empty text, and text with no URL matches, is left to TextBlock's own rendering.
        if (string.IsNullOrEmpty(raw)) return;

        var matches = _rxUrl.Matches(raw);
        if (matches.Count == 0)
        {
            return;
        }

        tb._isProcessing = true;
        try
        {
            tb.Inlines.Clear();

            int lastIndex = 0;
            foreach (Match m in matches)
            {
                // Plain text before the match, preserving whitespace/newlines
                if (m.Index > lastIndex)
                {
                    var preText = raw.Substring(lastIndex, m.Index - lastIndex);
                    tb.Inlines.Add(new Run(preText));
                }

                var url = m.Value;
                var href = InlineUrlBehavior.ToHref(url);

                // A token that is not a valid absolute URI is shown as plain text.
                if (!Uri.TryCreate(href, UriKind.Absolute, out var navUri))
                {
                    tb.Inlines.Add(new Run(url));
                    lastIndex = m.Index + m.Length;
                    continue;
                }
                var link = new Hyperlink(new Run(url))
                {
                    NavigateUri = navUri,
                    ToolTip = href
                };
                link.SetResourceReference(ForegroundProperty, "LinkBrush");
                link.TextDecorations = System.Windows.TextDecorations.Underline;
                link.Cursor = System.Windows.Input.Cursors.Hand;
                link.Click += (s, _) =>
                {
                    if (s is Hyperlink hl && hl.NavigateUri is not null)
                    {
                        try
                        {
                            // UseShellExecute hands the URI to its default handler. Launch
                            // failures are swallowed so a click never throws.
                            Process.Start(new ProcessStartInfo(hl.NavigateUri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch { /* ignore launch failure */ }
                    }
                };

                tb.Inlines.Add(link);
                lastIndex = m.Index + m.Length;
            }

            // Remaining plain text after last URL
            if (lastIndex < raw.Length)
            {
                tb.Inlines.Add(new Run(raw.Substring(lastIndex)));
            }
        }
        finally
        {
            tb._isProcessing = false;
        }
    }
}
