/*
 * Code-behind handlers for memo message bubbles. One fills a link preview's favicon image when it
 * becomes visible, fetching the icon for the preview's domain through FaviconService. The other
 * rebuilds a bound TextBlock's inlines when its binding updates the target, splitting the text
 * into plain runs and clickable hyperlinks wherever the URL regex matches. Both take their data
 * from the sender element.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        #region Favicon 로드

        private async void LinkPreviewFavicon_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is not Image img || img.DataContext is not MemoMessage msg) return;
            // Skips hidden images and ones that already have a source, so showing the image again
            // after a successful load doesn't fetch again.
            if (img.Visibility != Visibility.Visible || img.Source != null) return;

            var domain = msg.LinkPreview?.Domain;
            if (string.IsNullOrEmpty(domain)) return;

            var faviconUrl = "https://" + domain;
            var bitmap = await FaviconService.GetFaviconAsync(faviconUrl);
            if (bitmap != null)
                img.Source = bitmap;
        }

        #endregion

        #region 메시지 URL → 하이퍼링크 변환

        private void BubbleText_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (sender is not TextBlock tb) return;
            var rx = InlineUrlBehavior.RxUrl();
            if (rx == null) return;

            var text = tb.Text;
            if (string.IsNullOrEmpty(text)) return;

            var matches = rx.Matches(text);
            if (matches.Count == 0) return;

            // This is reached only when at least one URL matched, so text without links keeps its
            // bound Text as it is.
            tb.Inlines.Clear();
            // End of the last consumed match. For "see a.com now" with a match at 4 of length 5,
            // "see " becomes a Run, then the link, and " now" is added after the loop from index
            // 9.
            int lastIndex = 0;

            foreach (Match m in matches)
            {
                // URL 앞 텍스트
                if (m.Index > lastIndex)
                    tb.Inlines.Add(new Run(text[lastIndex..m.Index]));

                var url = m.Value;
                var href = InlineUrlBehavior.ToHref(url);
                // A match that can't form an absolute URI stays plain text, and lastIndex still
                // advances so the text isn't emitted twice.
                if (!Uri.TryCreate(href, UriKind.Absolute, out var navUri))
                {
                    tb.Inlines.Add(new Run(url));
                    lastIndex = m.Index + m.Length;
                    continue;
                }

                var hyperlink = new Hyperlink(new Run(url))
                {
                    NavigateUri = navUri,
                    ToolTip = href,
                };
                // A resource reference rather than a fixed brush, so the link color follows later
                // changes to LinkBrush.
                hyperlink.SetResourceReference(TextElement.ForegroundProperty, "LinkBrush");
                hyperlink.TextDecorations = TextDecorations.Underline;
                hyperlink.Cursor = Cursors.Hand;
                hyperlink.Click += (s, _) =>
                {
                    if (s is Hyperlink h && h.NavigateUri != null)
                    {
                        try
                        {
                            // UseShellExecute lets the shell open the URL with its default
                            // handler; launch errors are swallowed.
                            Process.Start(new ProcessStartInfo(h.NavigateUri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch { /* 무시 */ }
                    }
                };

                tb.Inlines.Add(hyperlink);
                lastIndex = m.Index + m.Length;
            }

            // 나머지 텍스트
            if (lastIndex < text.Length)
                tb.Inlines.Add(new Run(text[lastIndex..]));
        }

        #endregion
    }
}
