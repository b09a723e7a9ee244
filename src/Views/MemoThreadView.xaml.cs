/*
 * Declares the state that MemoThreadView's handlers share across its modes, along with a few small
 * helpers. Most fields are flags and references that coordinate editing, code highlighting, bubble
 * drag-and-drop, rubber-band selection, embedded panes and popups, with DispatcherTimer fields for
 * delayed work. The ActiveTimer* and IsInputOnlyMode properties wrap dependency properties, so
 * bindings and styles see their changes. ApplyInputOnlyMode reshapes the layout from
 * IsInputOnlyMode once the control is loaded, while SlashItems and Frozen build the slash-menu
 * button list and shareable brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        private System.Windows.Controls.StackPanel _currentActionPanel;
        private MemoMessage _editingTimerMsg;
        private bool _contextMenuOpen;
        private bool _suppressSync;

        private bool _suppressFormatStateUpdate;
        private RichTextBox _activeFormatTarget;
        private MemoMessage _rightClickHighlightedBubble;

        private bool _preserveFormatState;

        private bool _codeMode;

        private bool _suppressCodeHighlight;
        private DispatcherTimer _highlightDebounce;
        private bool _imeComposing;

        private bool _suppressEditCodeHighlight;  // edit 모드 TextChanged 재진입 방지 + 푸시 시 스킵
        private DispatcherTimer _editCodeHighlightDebounce;
        private RichTextBox _editingCodeRich;      // 현재 하이라이트 대상 edit box

        private DispatcherTimer _dragOverTimer;

        // ===== 상태 판정 =====
        private const string TimerLang = "timer";

        private CancellationTokenSource _toastCts;

        // 드래그 이동
        private System.Windows.Point _handlePressOrigin;
        private MemoMessage _pendingBubbleDrag;
        private FrameworkElement _pendingBubbleDragElement;
        private DragHelper.CrossWindowGhost _bubbleGhost;
        private StickyNoteWindow _bubbleStickyTarget;
        private MemoMessage _draggingBubble;
        private Border _bubbleDropTarget;
        private ThreadRoom _bubbleDropRoom;
        private DateTime? _bubbleDropDay;
        private MemoMessage _bubbleMergeTarget;
        private Border _bubbleMergeBorder;

        private MemoMessage _pendingSelectionToggle;
        private MemoMessage _pendingUrlOpen;  // 이미 선택된 버블 재클릭 시 URL 열기 보류

        private ScrollViewer _memoScroll;
        private object _prependAnchorItem;
        private double _prependAnchorOffset;
        private System.Windows.Point? _rubberPendingOrigin;
        private double _rubberOriginVOffset;
        private bool _rubberActive;
        private bool _rubberAdditiveSelection;
        private System.Windows.Point _rubberLastPoint;
        private DispatcherTimer _rubberScrollTimer;
        private double _rubberScrollVelocity;
        private string _selectionAnchorMemoId;

        private bool _isPrepending;
        private bool _scrollBottomPending;
        private bool _dividerRefreshScheduled;

        // ===== Embedded terminal =====
        private bool _terminalVisible;
        private bool _browserVisible;
        private bool _notepadVisible;
        private bool _aiChatVisible;
        private bool _terminalReadyHooked;
        private int _webHostSuspendCount;

        private DispatcherTimer _terminalLoadingTimeout;

        private DispatcherTimer _searchDebounce;
        private bool _fullLoadForSearchScheduled;

        private Window _shortcutWindow;

        // ===== '/' 입력 팝업 + '#' 태그 팝업 =====
        private bool _snippetPopupClosing;
        private bool _hashTagDropdownOpen;
        private MemoMessage _editingTagMessage;  // 태그 드롭다운 편집 대상(편집 모드 시)
        private int _hashTagActiveTokenLength;   // 드롭다운이 가리키는 '#' 이후 토큰 길이
        private TextBox _hashTagInlineEditBox;    // 인라인 편집 TextBox 참조 (토큰 제거용)
        private System.Windows.Rect _suggestCaretRect;    // 제안 Popup 배치 앵커 (mark 시작 /#)
        // ========================================

        // ===== 시트 모드 =====
        private bool _sheetMode;
        private bool _sheetInitialized;
        // ===================

        private bool _todoMode;

        // ===== 타이머 모드 =====
        private bool _timerMode;
        // =======================

        // ===== IME caret tracking =====
        private ImeCaretAdorner _imeCaretAdorner;
        private System.Windows.Controls.RichTextBox _imeCaretTarget;
        // ==============================

        private bool _closingRoom;

        // ===== 공유 URL 자동 포커스 =====
        private System.Windows.Threading.DispatcherTimer _sharedUrlTimer;
        // ===========================

        public string ActiveTimerText
        {
            // Reads and writes go through GetValue and SetValue rather than a backing field, so
            // bindings, triggers and any change callback registered on the property react to each
            // change; the same pattern repeats for every wrapper below.
            get => (string)GetValue(ActiveTimerTextProperty);
            set => SetValue(ActiveTimerTextProperty, value);
        }

        public TimeSpan ActiveTimerTotal
        {
            get => (TimeSpan)GetValue(ActiveTimerTotalProperty);
            set => SetValue(ActiveTimerTotalProperty, value);
        }

        public double ActiveTimerRatio
        {
            get => (double)GetValue(ActiveTimerRatioProperty);
            set => SetValue(ActiveTimerRatioProperty, value);
        }

        public bool ActiveTimerIsActive
        {
            get => (bool)GetValue(ActiveTimerIsActiveProperty);
            set => SetValue(ActiveTimerIsActiveProperty, value);
        }

        public bool ActiveTimerIsPaused
        {
            get => (bool)GetValue(ActiveTimerIsPausedProperty);
            set => SetValue(ActiveTimerIsPausedProperty, value);
        }

        public bool IsInputOnlyMode
        {
            get => (bool)GetValue(IsInputOnlyModeProperty);
            set => SetValue(IsInputOnlyModeProperty, value);
        }

        /// <summary>
        /// Until the control is loaded this does nothing. A value of IsInputOnlyMode set earlier
        /// only shows on screen if this method runs again after loading.
        /// </summary>
        private void ApplyInputOnlyMode()
        {
            // Before loading, the named template parts may not be laid out yet, so layout changes
            // are skipped rather than applied early.
            if (!IsLoaded)
                return;

            // One Visibility value drives all three elements. Collapsed removes them from layout
            // so the input card can take the freed space, whereas Hidden would still reserve it.
            var visibility = IsInputOnlyMode ? Visibility.Collapsed : Visibility.Visible;
            HeaderBar.Visibility = visibility;
            MessageListGrid.Visibility = visibility;
            InputResizeThumb.Visibility = visibility;

            if (IsInputOnlyMode)
            {
                // In input-only mode the card becomes borderless and stretches to the full height.
                // The early return keeps the normal-mode border assignment below from running.
                InputCard.BorderThickness = new Thickness(0);
                InputCard.VerticalAlignment = VerticalAlignment.Stretch;
                InputBarRoot.Padding = new Thickness(8);
                return;
            }

            InputCard.BorderThickness = new Thickness(1);
        }

        /// <summary>
        /// This is a hard cast: it throws InvalidCastException if DataContext holds an object that
        /// does not implement IRoomVm, and it yields null when DataContext is null.
        /// </summary>
        private IRoomVm Vm => (IRoomVm)DataContext;

        private Button[] SlashItems
        {
            get
            {
                var items = new List<Button>(_slashSnippetButtons)
                {
                    SlashItemCode,
                    SlashItemSql,
                    SlashItemJson,
                    SlashItemXml,
                    SlashItemSheet,
                    SlashItemTodo,
                    SlashItemTimer
                };
                return items.ToArray();
            }
        }

        private static SolidColorBrush Frozen(Color c)
        {
            // Frozen returns a new brush of the given colour for each call.
            var brush = new SolidColorBrush(c);
            // Freezing makes the brush immutable. It can then be shared and used from any thread,
            // and WPF skips change tracking on it, but any later attempt to change its colour
            // throws.
            brush.Freeze();
            return brush;
        }
    }
}
