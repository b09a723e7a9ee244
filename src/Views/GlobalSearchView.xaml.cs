/*
 * Implements a search overlay: a floating card on a canvas holding a search box, filter tabs with
 * a sliding indicator and a result list, all backed by GlobalSearchViewModel. Typed text reaches
 * the view model only after a short debounce, while filter changes coming from the view model
 * refresh tab colors, the indicator and the placeholder. The card's position and size are kept in
 * static fields between openings and are clamped into the canvas whenever the card is placed,
 * moved or resized. The helper types below pick item or header templates, build highlighted runs
 * for matched text, and find the clicked ListBoxItem for the mouse handler.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class GlobalSearchView : UserControl
    {
        /// <summary>
        /// Created on the first non-empty keystroke and reused after that; each keystroke restarts
        /// it, so the view model sees the text only after 180 ms without typing.
        /// </summary>
        private DispatcherTimer? _searchDebounce;

        // 새로 열 때 재사용할 마지막 카드 상태(위치/크기) — 런타임에만 유지
        private static double? _savedLeft, _savedTop, _savedWidth, _savedHeight;
        /// <summary>
        /// Used only when no size has been saved yet; PlaceCard still caps it at the canvas size.
        /// </summary>
        private const double DefaultWidth = 560;
        private const double DefaultHeight = 490;

        /// <summary>
        /// The cast throws if DataContext is not a GlobalSearchViewModel, and every member below
        /// relies on it.
        /// </summary>
        private GlobalSearchViewModel Vm => (GlobalSearchViewModel)DataContext;

        public GlobalSearchView()
        {
            InitializeComponent();
            // Only ActiveFilter changes are handled, so a filter switched from the view model
            // slides the indicator and updates tab text and placeholder without the view doing it.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is GlobalSearchViewModel vm)
                    vm.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(GlobalSearchViewModel.ActiveFilter))
                        {
                            UpdateFilterTextColors();
                            UpdateFilterIndicator(animate: true);
                            UpdatePlaceholder();
                        }
                    };
            };
        }

        /// <summary>글로벌 서치 열기</summary>
        public void Open()
        {
            // Every Open starts from an empty query with completed chats excluded and the All
            // filter.
            SearchBox.Text = "";
            Vm.SearchText = "";
            Vm.IncludeCompletedChats = false;
            Vm.ActiveFilter = SearchFilter.All;
            // The card stays hidden until PlaceCard has run, so it never shows at a stale or
            // zero-size position.
            CardBorder.Visibility = Visibility.Hidden;
            Visibility = Visibility.Visible;

            // 먼저 레이아웃 패스가 실제로 UI를 그릴 때까지 보이지 않게 대기 후 표시
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // Posted at Loaded priority so that layout has run and
                // CardCanvas.ActualWidth/Height are real; PlaceCard returns without placing when
                // they are still zero.
                PlaceCard();
                CardBorder.Visibility = Visibility.Visible;
                Vm.ShowDefault();
                UpdateFilterTextColors();
                // No animation here, so the indicator jumps straight to the current tab rather
                // than sliding from where it was at the last close.
                UpdateFilterIndicator(animate: false);
                UpdatePlaceholder();
                // Resets the scroll to the top. The guard is needed because Items[0] throws on an
                // empty list.
                if (ResultList.Items.Count > 0)
                    ResultList.ScrollIntoView(ResultList.Items[0]);
                SearchBox.Focus();
                SearchBox.SelectAll();
            });
        }

        /// <summary>태그를 필터로 열기 (사이드바 태그 pill 클릭 시)</summary>
        public void OpenForTag(string tagId)
        {
            // Unlike Open, ActiveFilter is not reset here; the tabs show whatever filter the view
            // model holds after OpenTagAndExpand.
            SearchBox.Text = "";
            Vm.SearchText = "";
            Vm.IncludeCompletedChats = false;
            CardBorder.Visibility = Visibility.Hidden;
            Visibility = Visibility.Visible;

            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                PlaceCard();
                CardBorder.Visibility = Visibility.Visible;
                Vm.OpenTagAndExpand(tagId);
                UpdateFilterTextColors();
                UpdateFilterIndicator(animate: false);
                UpdatePlaceholder();
                // Brings the item selected by OpenTagAndExpand into view.
                ScrollToSelected();
                SearchBox.Focus();
            });
        }

        /// <summary>
        /// Card position and size are not touched here, so the next Open reuses the saved state.
        /// </summary>
        public void Close()
        {
            Visibility = Visibility.Collapsed;
            SearchBox.Text = "";
            Vm.SearchText = "";
        }

        /// <summary>키보드 선택 이동 시 목록 스크롤 따라가기</summary>
        public void ScrollToSelected()
        {
            // An index of -1 (no selection) or one past the end of the list is ignored.
            int idx = Vm.SelectedIndex;
            if (idx >= 0 && idx < ResultList.Items.Count)
                ResultList.ScrollIntoView(ResultList.Items[idx]);
        }

        /// <summary>실행 후 닫기 (창/RDC 열기 포함)</summary>
        public void ExecuteAndClose()
        {
            // The overlay stays open when ExecuteSelected returns false.
            if (Vm.ExecuteSelected())
                Close();
        }

        // ─── 필터 탭 슬라이딩 인디케이터 ─────────────────────────────────────────
        private void FilterTabBarGrid_SizeChanged(object sender, SizeChangedEventArgs e)
            => UpdateFilterIndicator(animate: false);

        /// <summary>
        /// The switch index must match the order of the buttons array, e.g. Tag gives 5 and so
        /// FilterTabTag. Any filter without a case falls back to 0, the All tab.
        /// </summary>
        private void UpdateFilterIndicator(bool animate)
        {
            var buttons = new[]
            {
                FilterTabAll, FilterTabProject, FilterTabShortcut,
                FilterTabMenu, FilterTabFeature, FilterTabTag, FilterTabChat
            };
            int idx = Vm.ActiveFilter switch
            {
                SearchFilter.Project  => 1,
                SearchFilter.Shortcut => 2,
                SearchFilter.Menu     => 3,
                SearchFilter.Feature  => 4,
                SearchFilter.Tag      => 5,
                SearchFilter.Chat     => 6,
                _                     => 0
            };
            var btn = buttons[idx];
            // Before layout the button has no width. The method returns here and
            // FilterTabBarGrid_SizeChanged calls it again once sizes are known.
            if (btn.ActualWidth <= 0) return;

            // FilterTabBarGrid 기준 X 좌표
            var pos = btn.TransformToAncestor(FilterTabBarGrid)
                         .Transform(new Point(0, 0));
            // This is the button's left edge within the tab bar. A tab at X=120 with width 64
            // gives an indicator at X 120, 64 wide.
            double toX     = pos.X;
            double toWidth = btn.ActualWidth;

            var dur  = new Duration(TimeSpan.FromMilliseconds(260));
            var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };

            if (animate)
            {
                // Animates from the current values to the target over 260 ms with a quintic
                // ease-out.
                FilterSlidingIndicator.BeginAnimation(WidthProperty,
                    new DoubleAnimation(toWidth, dur) { EasingFunction = ease });
                FilterIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(toX, dur) { EasingFunction = ease });
            }
            else
            {
                // Passing null removes any running animation; otherwise it would keep overriding
                // the local value set on the next line.
                FilterSlidingIndicator.BeginAnimation(WidthProperty, null);
                FilterSlidingIndicator.Width = toWidth;
                FilterIndicatorTranslate.BeginAnimation(TranslateTransform.XProperty, null);
                FilterIndicatorTranslate.X = toX;
            }
        }

        private void UpdateFilterTextColors()
        {
            // Exactly one tab matches ActiveFilter and gets the highlight; the others are muted.
            SetFilterTabColor(FilterTabAllText,     Vm.ActiveFilter == SearchFilter.All);
            SetFilterTabColor(FilterTabProjectText, Vm.ActiveFilter == SearchFilter.Project);
            SetFilterTabColor(FilterTabShortcutText,Vm.ActiveFilter == SearchFilter.Shortcut);
            SetFilterTabColor(FilterTabMenuText,    Vm.ActiveFilter == SearchFilter.Menu);
            SetFilterTabColor(FilterTabFeatureText, Vm.ActiveFilter == SearchFilter.Feature);
            SetFilterTabColor(FilterTabTagText,     Vm.ActiveFilter == SearchFilter.Tag);
            SetFilterTabColor(FilterTabChatText,    Vm.ActiveFilter == SearchFilter.Chat);
        }

        private static void SetFilterTabColor(TextBlock tb, bool active)
        {
            // A resource reference rather than a fixed brush, so the color follows later changes
            // to these resources.
            tb.SetResourceReference(TextBlock.ForegroundProperty,
                active ? "PrimaryBrush" : "TextMutedBrush");
            tb.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }

        // ─── 검색 입력 (디바운스) ─────────────────────────────────────────────────

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var raw = SearchBox.Text;
            // Empty text bypasses the debounce: a pending tick is cancelled and the view model is
            // cleared at once.
            if (string.IsNullOrEmpty(raw))
            {
                _searchDebounce?.Stop();
                Vm.SearchText = "";
                return;
            }

            _searchDebounce ??= CreateSearchDebounce();
            // Stop then Start restarts the interval. Keystrokes at 0, 100 and 250 ms lead to a
            // single push at 430 ms.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private DispatcherTimer CreateSearchDebounce()
        {
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            t.Tick += (_, _) =>
            {
                // One tick per burst. The text is read at tick time, so the view model gets the
                // latest text, not the text of the keystroke that started the timer.
                t.Stop();
                Vm.SearchText = SearchBox.Text;
            };
            return t;
        }

        // ─── 검색 박스 placeholder ───────────────────────────────────────────────

        private void UpdatePlaceholder()
        {
            if (SearchPlaceholder == null) return;
            // Filters without their own case (All, Menu, Feature) get the generic text.
            SearchPlaceholder.Text = Vm.ActiveFilter switch
            {
                SearchFilter.Tag      => "#태그로 검색",
                SearchFilter.Chat     => "메시지 검색",
                SearchFilter.Project  => "프로젝트 / 폴더 / 채팅방 검색",
                SearchFilter.Shortcut => "실행 항목 검색",
                _                     => "검색",
            };
        }

        // ─── 오버레이 클릭 → 닫기 ────────────────────────────────────────────────

        private void Overlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OriginalSource equals Overlay only when the click hits the backdrop itself. Clicks
            // inside the card leave it open.
            if (e.OriginalSource == Overlay)
                Close();
        }

        // ─── 닫기 버튼(X) ────────────────────────────────────────────────────────

        private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

        // ─── 카드 배치 ───────────────────────────────────────────────────────────

        private void PlaceCard()
        {
            // The size is the saved value or the default, capped at the canvas. The position is
            // the saved value or centered, and then both are clamped so the card fits. On an
            // 800x600 canvas with nothing saved: 560x490 at left 120, top 55.
            double canvasW = CardCanvas.ActualWidth;
            double canvasH = CardCanvas.ActualHeight;
            if (canvasW <= 0 || canvasH <= 0) return;

            double w = Math.Min(_savedWidth  ?? DefaultWidth,  canvasW);
            double h = Math.Min(_savedHeight ?? DefaultHeight, canvasH);
            double left = _savedLeft ?? (canvasW - w) / 2;
            double top  = _savedTop  ?? Math.Max(0, (canvasH - h) / 2);

            // Math.Max(0, ...) keeps the upper bound at least 0 for a card as wide as the canvas;
            // Math.Clamp throws when min exceeds max.
            left = Math.Clamp(left, 0, Math.Max(0, canvasW - w));
            top  = Math.Clamp(top,  0, Math.Max(0, canvasH - h));

            CardBorder.Width  = w;
            CardBorder.Height = h;
            Canvas.SetLeft(CardBorder, left);
            Canvas.SetTop(CardBorder, top);
        }

        /// <summary>
        /// Static fields, so every instance shares this state. It lives only as long as the
        /// process.
        /// </summary>
        private void SaveState()
        {
            _savedLeft   = Canvas.GetLeft(CardBorder);
            _savedTop    = Canvas.GetTop(CardBorder);
            _savedWidth  = CardBorder.Width;
            _savedHeight = CardBorder.Height;
        }

        private void TitleBar_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double maxX = CardCanvas.ActualWidth;
            double maxY = CardCanvas.ActualHeight;

            // Applies the drag delta, then clamps so the whole card stays inside the canvas.
            double newLeft = Canvas.GetLeft(CardBorder) + e.HorizontalChange;
            double newTop  = Canvas.GetTop(CardBorder)  + e.VerticalChange;

            newLeft = Math.Clamp(newLeft, 0, Math.Max(0, maxX - CardBorder.Width));
            newTop  = Math.Clamp(newTop,  0, Math.Max(0, maxY - CardBorder.Height));

            Canvas.SetLeft(CardBorder, newLeft);
            Canvas.SetTop(CardBorder,  newTop);
            SaveState();
        }

        private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // The thumb's Tag names the edges it moves with the letters L, T, R and B; a corner
            // thumb holds two, e.g. "TL".
            var tag = (string)((System.Windows.Controls.Primitives.Thumb)sender).Tag;

            double left   = Canvas.GetLeft(CardBorder);
            double top    = Canvas.GetTop(CardBorder);
            double width  = CardBorder.Width;
            double height = CardBorder.Height;
            double minW   = CardBorder.MinWidth;
            double minH   = CardBorder.MinHeight;

            double maxX = CardCanvas.ActualWidth;
            double maxY = CardCanvas.ActualHeight;

            // Moving the left edge keeps the right edge fixed. With left 100, width 400 and minW
            // 300, a drag of -150 clamps left to 0 and width becomes 500; a drag of +250 clamps
            // left to 200 and width becomes 300.
            if (tag.Contains('L'))
            {
                double right = left + width;
                double newLeft = Math.Clamp(left + e.HorizontalChange, 0, right - minW);
                width = right - newLeft;
                left  = newLeft;
            }
            // The top edge works the same way against a fixed bottom and MinHeight.
            if (tag.Contains('T'))
            {
                double bottom = top + height;
                double newTop = Math.Clamp(top + e.VerticalChange, 0, bottom - minH);
                height = bottom - newTop;
                top    = newTop;
            }
            // The right and bottom edges change only the size: at least the minimum, at most the
            // space left to the canvas edge.
            if (tag.Contains('R'))
                width  = Math.Clamp(width  + e.HorizontalChange, minW, Math.Max(minW, maxX - left));
            if (tag.Contains('B'))
                height = Math.Clamp(height + e.VerticalChange,   minH, Math.Max(minH, maxY - top));

            CardBorder.Width  = width;
            CardBorder.Height = height;
            Canvas.SetLeft(CardBorder, left);
            Canvas.SetTop(CardBorder,  top);
            SaveState();
        }

        // 결과 항목 클릭 → 실행 후 닫기(섹션 헤더 제외)
        private void ResultList_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // Walks up from the clicked element to its ListBoxItem. Clicks on the scrollbar or
            // empty space find none and leave the event unhandled.
            var container = (e.OriginalSource as DependencyObject)?.FindAncestorOrSelf<ListBoxItem>();
            if (container == null) return;

            // 섹션 헤더는 무시
            if (container.DataContext is SearchResultItem { Kind: SearchResultKind.SectionHeader })
            {
                // Marked handled so the ListBox does not select the header either.
                e.Handled = true;
                return;
            }

            // The ListBox's own handling is suppressed; selection is set by hand and copied to the
            // view model, so SelectedIndex names the clicked item when ExecuteAndClose runs.
            e.Handled = true;
            ResultList.SelectedItem = container.DataContext;
            Vm.SelectedIndex = ResultList.SelectedIndex;
            ExecuteAndClose();
        }
    }

    // ─── 결과 항목 템플릿 셀렉터 ─────────────────────────────────────────────────

    public class SearchItemTemplateSelector : System.Windows.Controls.DataTemplateSelector
    {
        public DataTemplate? ItemTemplate { get; set; }
        public DataTemplate? HeaderTemplate { get; set; }

        public override DataTemplate? SelectTemplate(object item, DependencyObject container)
        {
            // Headers get HeaderTemplate; any other item, including one that is not a
            // SearchResultItem, gets ItemTemplate.
            if (item is SearchResultItem r && r.Kind == SearchResultKind.SectionHeader)
                return HeaderTemplate;
            return ItemTemplate;
        }
    }

    // ─── 검색어 하이라이트 TextBlock Helper ──────────────────────────────────────

    /// <summary>
    /// TextBlock.Text 대신 이 헬퍼를 사용하면 FullText 바인딩으로
    /// Query에 매칭되는 부분에 굵게(bold) 강조 표시한다.
    /// </summary>
    public static class TextHighlight
    {
        /// <summary>
        /// Both properties share the Rebuild callback, so a change to either the text or the query
        /// rebuilds the inlines.
        /// </summary>
        public static readonly DependencyProperty FullTextProperty =
            DependencyProperty.RegisterAttached(
                "FullText", typeof(string), typeof(TextHighlight),
                new PropertyMetadata(null, Rebuild));

        public static readonly DependencyProperty QueryProperty =
            DependencyProperty.RegisterAttached(
                "Query", typeof(string), typeof(TextHighlight),
                new PropertyMetadata(null, Rebuild));

        public static string? GetFullText(DependencyObject d) => (string?)d.GetValue(FullTextProperty);
        public static void    SetFullText(DependencyObject d, string? v) => d.SetValue(FullTextProperty, v);

        public static string? GetQuery(DependencyObject d) => (string?)d.GetValue(QueryProperty);
        public static void    SetQuery(DependencyObject d, string? v) => d.SetValue(QueryProperty, v);

        private static void Rebuild(DependencyObject d, DependencyPropertyChangedEventArgs a)
        {
            if (d is not TextBlock tb) return;
            var text  = GetFullText(tb) ?? "";
            var query = GetQuery(tb);
            // Line breaks become spaces so a result stays on one line; matching runs on this
            // flattened text.
            text = text.Replace('\r', ' ').Replace('\n', ' ');

            tb.Inlines.Clear();
            // The empty-query case must return here: IndexOf with an empty string would return idx
            // every time and the loop would never advance.
            if (string.IsNullOrEmpty(query))
            {
                tb.Inlines.Add(new Run(text));
                return;
            }

            // Falls back to a fixed blue brush when PrimaryBrush cannot be found from this
            // TextBlock.
            var highlightBrush = tb.TryFindResource("PrimaryBrush") as Brush
                                 ?? new SolidColorBrush(Color.FromRgb(59, 130, 246));

            int idx = 0;
            while (idx < text.Length)
            {
                // Matches ignore case. For text "Report report" and query "rep", the runs are bold
                // "Rep", plain "ort ", bold "rep", plain "ort".
                int found = text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    tb.Inlines.Add(new Run(text[idx..]));
                    break;
                }
                if (found > idx)
                    tb.Inlines.Add(new Run(text[idx..found]));

                // Substring keeps the casing of the text rather than the query.
                var boldRun = new Run(text.Substring(found, query.Length))
                {
                    FontWeight = FontWeights.SemiBold,
                    Foreground = highlightBrush,
                };
                tb.Inlines.Add(boldRun);
                // Matching resumes after the match, so matches never overlap.
                idx = found + query.Length;
            }
        }
    }

    // ─── VisualTree/LogicalTree 부모 탐색 Helper ─────────────────────────────────

    internal static class DependencyObjectExtensions
    {
        /// <summary>
        /// Returns the object itself when it is a T, otherwise walks up the tree, or returns null
        /// at the root. Visuals go through VisualTreeHelper, which throws for non-visuals. Content
        /// elements such as a Run, which can be a click's OriginalSource, go through the logical
        /// parent instead.
        /// </summary>
        public static T? FindAncestorOrSelf<T>(this DependencyObject obj) where T : DependencyObject
        {
            while (obj != null)
            {
                if (obj is T t) return t;
                obj = (obj is System.Windows.Media.Visual || obj is System.Windows.Media.Media3D.Visual3D)
                    ? System.Windows.Media.VisualTreeHelper.GetParent(obj)
                    : (System.Windows.LogicalTreeHelper.GetParent(obj)
                       ?? (obj as System.Windows.FrameworkContentElement)?.Parent);
            }
            return null;
        }
    }
}
