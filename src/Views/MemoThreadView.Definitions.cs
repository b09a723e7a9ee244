/*
 * Holds shared definitions for the memo thread view: dependency properties for an active timer
 * bubble and an input-only mode, and static regexes that find markup tags and the hashtag or slash
 * token at the end of typed text. It also holds a font and brushes for coloring markup, a set of
 * openable file extensions, and a blinking caret adorner drawn over a RichTextBox.
 * ScrollMemoListToBottom tries the scroll viewer first, falls back to the list's last item, and
 * then clears the pending-scroll flag.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        #region Active timer bubble

        public static readonly DependencyProperty ActiveTimerTextProperty =
            DependencyProperty.Register(nameof(ActiveTimerText), typeof(string), typeof(MemoThreadView), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty ActiveTimerTotalProperty =
            DependencyProperty.Register(nameof(ActiveTimerTotal), typeof(TimeSpan), typeof(MemoThreadView), new PropertyMetadata(TimeSpan.Zero));
        public static readonly DependencyProperty ActiveTimerRatioProperty =
            DependencyProperty.Register(nameof(ActiveTimerRatio), typeof(double), typeof(MemoThreadView), new PropertyMetadata(0.0));
        public static readonly DependencyProperty ActiveTimerIsActiveProperty =
            DependencyProperty.Register(nameof(ActiveTimerIsActive), typeof(bool), typeof(MemoThreadView), new PropertyMetadata(false));
        public static readonly DependencyProperty ActiveTimerIsPausedProperty =
            DependencyProperty.Register(nameof(ActiveTimerIsPaused), typeof(bool), typeof(MemoThreadView), new PropertyMetadata(false));

        #endregion

        #region Input-only mode

        /// <summary>
        /// The callback runs only when the effective value changes, so setting the same value again
        /// does not reapply the mode.
        /// </summary>
        public static readonly DependencyProperty IsInputOnlyModeProperty =
            DependencyProperty.Register(nameof(IsInputOnlyMode), typeof(bool), typeof(MemoThreadView),
                new PropertyMetadata(false, (d, _) => ((MemoThreadView)d).ApplyInputOnlyMode()));

        #endregion

        private static readonly string[] SlashItemLangs = { "code", "sql", "json", "xml", "sheet", "todo", "timer" };

        /// <summary>
        /// The \1 backreference makes the closing tag match the opening name, and the lazy body
        /// with Singleline lets a span cross line breaks while stopping at the first matching
        /// close. For example, "&lt;r&gt;hi&lt;/r&gt; &lt;g&gt;x&lt;/g&gt;" gives two matches,
        /// ("r", "hi") and ("g", "x").
        /// </summary>
        private static readonly Regex _markupTagRegex =
            new Regex(@"<(bold|r|g|b|y|code|sql)>(.*?)<\/\1>", RegexOptions.Compiled | RegexOptions.Singleline);
        /// <summary>
        /// Matches a '#' at the start of the text or after whitespace, with no space or '&lt;' from
        /// there to the end of the text. The query may be empty, so a lone "#" already matches.
        /// </summary>
        private static readonly Regex _hashTagInlineRegex =
            new Regex(@"(?:^|\s)#([^\s<]*)$", RegexOptions.Compiled);
        private static readonly Regex _hashTagCommitRegex =
            new Regex(@"(?:^|\s)#([^\s<]+)\s$", RegexOptions.Compiled);

        private static readonly FontFamily _fontConsolas = new FontFamily("Consolas");
        /// <summary>
        /// These static brushes and the font are shared by every instance of the view.
        /// </summary>
        private static readonly SolidColorBrush _brushRed = Frozen(Color.FromRgb(229, 53, 53));
        private static readonly SolidColorBrush _brushGreen = Frozen(Color.FromRgb(34, 197, 94));
        private static readonly SolidColorBrush _brushBlue = Frozen(Color.FromRgb(51, 153, 255));
        private static readonly SolidColorBrush _brushYellow = Frozen(Color.FromRgb(234, 179, 8));
        private static readonly SolidColorBrush _brushCode = Frozen(Color.FromRgb(167, 139, 250));
        private static readonly SolidColorBrush _brushSql = Frozen(Color.FromRgb(45, 212, 191));

        private static readonly string[] SlashItemNames = { "code", "sql", "json", "xml", "sheet", "todo", "timer" };
        private static readonly string[] SheetAliases = { "표", "v", "vy" };

        /// <summary>
        /// Works like the inline hashtag pattern but triggers on '/'. For example, "see /sq" yields
        /// "sq", and a bare "/" yields an empty query.
        /// </summary>
        private static readonly Regex _suggestTokenRegex =
            new Regex(@"(?:^|\s)/([^\s<]*)$", RegexOptions.Compiled);

        private static readonly HttpClient _downloadClient = new HttpClient();

        /// <summary>
        /// The ordinal case-insensitive comparer lets ".PNG" and ".png" match the same entry.
        /// </summary>
        private static readonly HashSet<string> OpenableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".pdf", ".txt", ".csv", ".json", ".xml", ".md", ".log",
            ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".hwp", ".hwpx", ".zip", ".mp4", ".mp3", ".wav", ".m4a"
        };

        private void ScrollMemoListToBottom()
        {
            if (_memoScroll != null)
            {
                // ScrollableHeight is the largest vertical offset, so this shows the end of the
                // content.
                _memoScroll.ScrollToVerticalOffset(_memoScroll.ScrollableHeight);
            }
            else if (MemoList?.Items.Count > 0)
            {
                // If MemoList is null or empty the condition is false, and no scroll happens.
                MemoList.ScrollIntoView(MemoList.Items[MemoList.Items.Count - 1]);
            }
            // The flag is cleared on every path, even when no scroll was possible.
            _scrollBottomPending = false;
        }

        internal readonly record struct HashTagTriggerState(bool IsActive, string Query, int TokenLength, bool CommitOnSpace);

        private sealed class ImeCaretAdorner : Adorner
        {
            private readonly DispatcherTimer _blink;
            private readonly Brush _brush;
            private Rect _rect = Rect.Empty;
            private bool _on = true;

            public ImeCaretAdorner(RichTextBox adorned) : base(adorned)
            {
                IsHitTestVisible = false;
                // Uses the editor's caret brush, then its foreground, then gray when each earlier
                // one is null.
                _brush = adorned.CaretBrush ?? adorned.Foreground ?? Brushes.Gray;
                _blink = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(530) };
                _blink.Tick += (_, _) =>
                {
                    _on = !_on;
                    InvalidateVisual();
                };
                _blink.Start();
            }

            public void Update(Rect rect)
            {
                _rect = rect;
                // Restarting the timer with the caret on keeps it visible right after it moves,
                // instead of landing in the hidden half of a blink.
                _on = true;
                _blink.Stop();
                _blink.Start();
                InvalidateVisual();
            }

            public void Stop()
            {
                // Only the timer stops, so the caret stays in whatever phase it was last drawn.
                _blink.Stop();
            }

            protected override void OnRender(DrawingContext dc)
            {
                // Nothing is drawn during the off phase, or before Update supplies a non-empty
                // rectangle with positive height.
                if (!_on || _rect.IsEmpty || _rect.Height <= 0.0)
                    return;

                // The width is at least 1.0 even when the system caret width is smaller.
                dc.DrawRectangle(_brush, null,
                    new Rect(_rect.X, _rect.Y, Math.Max(1.0, SystemParameters.CaretWidth), _rect.Height));
            }
        }
    }
}
