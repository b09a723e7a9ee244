/*
 * Sets up the memo thread view: it loads the snippet and tag services, wires the popup panels, the
 * timer, IME caret tracking and the per-room reactions to the view model. Text typed into
 * InputBox, or into CodeInputBox in code mode, is converted and written to NewMemoText. Changes to
 * NewMemoText from the view model are applied back to the UI. Both directions run under
 * _suppressSync so neither one echoes into the other. Each edit of the main box also checks for
 * slash, hashtag and snippet-suggestion triggers. The remaining methods keep the scroll position
 * while older memos are prepended, send focus to the input of the active mode, and filter
 * MemoDisplayList through its default collection view for hide-checked and search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        private DateTime _lastContextMenuCloseTime = DateTime.MinValue;
        /// <summary>
        /// Passed as the language argument to CodeBlockParser.Format whenever code-mode text is
        /// synced to NewMemoText.
        /// </summary>
        private string _codeLanguage = "code";
        /// <summary>
        /// A value of 0 or more is read as "slash popup open": the input TextChanged handler closes
        /// the popup when this is non-negative and the text no longer starts with '/'.
        /// </summary>
        private int _slashCmdIdx = -1;
        private readonly List<Button> _slashSnippetButtons = new();
        /// <summary>
        /// A non-empty list enables the slash popup even when the room's UseCodeBlock is off.
        /// </summary>
        private readonly List<SnippetItem> _slashSnippetItems = new();
        /// <summary>
        /// An empty string means no search is active; FilterPredicate and UpdateSearchCount both
        /// test for emptiness rather than null.
        /// </summary>
        private string _searchQuery = "";

        private readonly List<(FrameworkElement Bubble, double PrevOpacity)> _gatheringBubbles = new();
        private DateTime _lastToggleTime = DateTime.MinValue;
        /// <summary>
        /// Cleared when jumping to a specific memo, so automatic return to the newest message does
        /// not override the jump.
        /// </summary>
        private bool _stickToBottom = true;
        private HashSet<string> _rubberSelectionBase = new();
        private int _rubberTopIdx = -1, _rubberBottomIdx = -1;
        private int _hashTagCmdIdx = -1;
        private string _hashTagCurrentFilter = "";
        private readonly List<Button> _hashTagDropdownBtns = new();
        private readonly List<TagItem> _hashTagDropdownItems = new();
        private readonly List<string> _selectedTagIds = new();

        // ── 스냅코드 / 스니펫 제안 (공유) ──
        private int _suggestIdx = -1;
        /// <summary>
        /// Together with _suggestIdx, which is non-negative while suggestions are shown, this
        /// drives the snippet suggestion popup that SelectionChanged closes once the text before
        /// the caret stops matching _suggestTokenRegex.
        /// </summary>
        private string _suggestToken = "";
        private readonly List<Button> _suggestButtons = new();
        private readonly List<SnippetItem> _suggestItems = new();

        private readonly ObservableCollection<TodoEditItem> _todoInputItems = new ObservableCollection<TodoEditItem>();

        // ── 생성자 ─────────────────────────────────────────────────────────
        public MemoThreadView()
        {
            // Must run first, because every named element used below (InputBox, the popups,
            // MemoList, TimerPopup) is created here.
            InitializeComponent();
            // PreviewGotKeyboardFocus later replaces this with whichever RichTextBox gains focus,
            // but formatting commands need a target before any focus event arrives.
            _activeFormatTarget = InputBox;   // main 입력창을 기본 타겟으로 초기화
            // Snippets are loaded before the slash buttons are built; the Changed subscription
            // rebuilds the buttons on later edits.
            SnippetService.EnsureLoaded();
            RebuildSlashSnippetButtons();
            SnippetService.Changed += RebuildSlashSnippetButtons;
            TagService.EnsureLoaded();
            TagService.Changed += OnTagServiceChanged;
            // TagService.Changed is a static event, so it would keep calling into this view after
            // unload if it were not detached here.
            Unloaded += (_, _) => TagService.Changed -= OnTagServiceChanged;
            TagPanelPanel.CloseRequested += (_, _) => CloseHashTagPopup();
            TagPanelPanel.TagSelected += tag => { ApplySelectedTag(tag); InputBox.Focus(); };
            // Dragging the panel header moves the whole popup by adding the drag delta to its
            // offsets.
            TagPanelPanel.HeaderDragDelta += (dx, dy) => { HashTagPopup.HorizontalOffset += dx; HashTagPopup.VerticalOffset += dy; };
            SnippetPopupPanel.CloseRequested += (_, _) => CloseSnippetPopupAnimated();
            SnippetPopupPanel.InsertRequested += item => InsertSnippetIntoInput(item.Content);
            SnippetPopupPanel.PopupMinHeightChanged += UpdateSnippetPopupMinHeight;
            SnippetPopupPanel.HeaderDragDelta += (dx, dy) => { SnippetPopup.HorizontalOffset += dx; SnippetPopup.VerticalOffset += dy; };
            TimerPopup.StateTick += OnTimerStateTick;
            TimerPopup.RestoreIfActive();
            TimerPopup.InitDbSyncAsync();

            IsVisibleChanged += (_, e) =>
            {
                // The fade-in runs only when the view becomes visible and _closingRoom is not set,
                // so a room-closing transition is not overwritten.
                if (e.NewValue is true && !_closingRoom)
                {
                    // Animates opacity from 0 to 1 over 90 ms with ease-out, then input focus is
                    // queued.
                    var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(90))
                    {
                        EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                    };
                    BeginAnimation(OpacityProperty, fadeIn);
                    ScheduleRoomInputFocus();
                }
            };

            // 폰트 크기 변경 시 헤더 아이콘 크기 동시 조정
            App.FontScaleChanged += ApplyHeaderIconScaleOffset;
            // FontScaleChanged fires only on later changes, so the stored scale is applied once up
            // front.
            ApplyHeaderIconScaleOffset(SettingsService.LoadFontScale());   // 초기 설정

            MemoList.Loaded += (_, _) =>
            {
                // Loaded can fire more than once for the same element, so this guard keeps
                // ScrollChanged from being subscribed twice.
                if (_memoScroll != null) return;
                _memoScroll = FindScrollViewer(MemoList);
                if (_memoScroll != null)
                    _memoScroll.ScrollChanged += MemoScroll_ScrollChanged;
            };

            Loaded += (_, _) =>
            {
                // These run on every Loaded; the window search shortcut hooked here is unhooked
                // again in the Unloaded handler below.
                RestoreInputBoxMinHeight();
                HookWindowSearchShortcut();
                ApplyInputOnlyMode();
            };
            Unloaded += (_, _) => UnhookWindowSearchShortcut();

            // Cut in InputBox goes through custom execute and can-execute handlers instead of the
            // default RichTextBox behaviour.
            InputBox.CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, InputBox_CutExecuted, InputBox_CutCanExecute));

            PreviewGotKeyboardFocus += (_, e) =>
            {
                // When focus moves to a different RichTextBox, _preserveFormatState is cleared so
                // the previous box's pending format state does not carry over.
                if (e.NewFocus is RichTextBox rtb)
                {
                    if (rtb != _activeFormatTarget)
                        _preserveFormatState = false;
                    _activeFormatTarget = rtb;
                }
            };

            // ── IME 조합 중 캐럿 표시 ─────────────────────────
            TextCompositionManager.AddPreviewTextInputStartHandler(this, (_, e) =>
            {
                // Only IME compositions (FrameworkTextComposition) set the composing flag;
                // ordinary key input returns here.
                if (e.TextComposition is not FrameworkTextComposition) return;
                _imeComposing = true;
                if (Keyboard.FocusedElement is RichTextBox f) ShowImeCaret(f);
            });

            // Any text input that arrives ends the composition state and hides the custom caret.
            TextCompositionManager.AddPreviewTextInputHandler(this, (_, _) =>
            {
                _imeComposing = false;
                HideImeCaret();
            });

            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
            {
                // Registered with handledEventsToo set to true, so it fires even when the
                // RichTextBox marks TextChanged as handled; while composing, each change
                // repositions the IME caret.
                if (_imeComposing) ScheduleImeCaretUpdate();
            }), true);

            AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler((_, _) =>
            {
                // Losing keyboard focus mid-composition clears the flag, so the custom caret
                // cannot stay on screen.
                _imeComposing = false;
                HideImeCaret();
            }), true);

            TextCompositionManager.AddTextInputHandler(this, (_, e) =>
            {
                if (e.TextComposition is not FrameworkTextComposition) return;
                // Deferred to Input priority. The caret position is re-assigned to itself only if
                // no new composition started in the meantime.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
                {
                    if (_imeComposing) return;       // 확정 합성이 이어졌으면 건너뜀
                    if (Keyboard.FocusedElement is RichTextBox inputBox)
                        inputBox.CaretPosition = inputBox.CaretPosition;
                });
            });

            // ── 텍스트 변경 → ViewModel 동기화 ─────────────────────────────
            InputBox.TextChanged += (_, _) =>
            {
                // _suppressSync is raised while NewMemoText is written, so the view model's
                // NewMemoText handler below skips pushing the same markup back into InputBox.
                if (_suppressSync) return;
                if (DataContext is not IRoomVm vm) return;
                _suppressSync = true;
                vm.NewMemoText = GetMarkupFromDocument(InputBox);
                _suppressSync = false;

                // Uses the trimmed plain text. For example, "/py" calls FilterSlashPopup("py"),
                // but only when the room allows code blocks or snippets exist.
                var text = new TextRange(InputBox.Document.ContentStart, InputBox.Document.ContentEnd)
                    .Text.Trim();

                if (text.StartsWith("/")
                    && (DataContext is IRoomVm v0 && (v0.UseCodeBlock || _slashSnippetItems.Count > 0)))
                    FilterSlashPopup(text[1..]);
                else if (_slashCmdIdx >= 0)
                    CloseSlashPopup();

                // ── 해시태그 트리거 감지 ──────────────────────────────────
                var beforeCaretRange = new TextRange(InputBox.Document.ContentStart, InputBox.CaretPosition);
                // Only text before the caret is scanned, so a '#' typed after the caret position
                // does not open the dropdown.
                var beforeText = beforeCaretRange.Text;
                var triggerState = GetHashTagTriggerState(beforeText, _codeMode);
                if (triggerState.IsActive)
                {
                    _hashTagInlineEditBox = null;
                    _hashTagActiveTokenLength = triggerState.TokenLength;

                    // CommitOnSpace means the token was ended with a space. If the query exactly
                    // names an existing tag, the "#name" token is removed from the input and the
                    // tag is applied without picking it from the list.
                    if (triggerState.CommitOnSpace)
                    {
                        var exactTag = FindExactHashTag(triggerState.Query);
                        if (exactTag != null)
                        {
                            // 선택된 적 없이 이미 존재하는 태그 이름을 타이핑 후 스페이스 시 자동 선택
                            CloseHashTagDropdown();
                            RemoveHashTagTokenFromInputBox(triggerState.TokenLength);
                            ApplySelectedTag(exactTag);
                            InputBox.Focus();
                            _suppressSync = false;
                            return;
                        }
                        // 스페이스로 끝나면 팝업 닫기
                        CloseHashTagDropdown();
                    }
                    else
                    {
                        // While the token is still being typed, the dropdown is narrowed to the
                        // current query.
                        FilterHashDropdown(triggerState.Query);
                    }
                }
                else if (_hashTagDropdownOpen)
                {
                    // The caret has left every hashtag token, so an open dropdown is closed.
                    CloseHashTagDropdown();
                }

                // ── 스니펫 제안 ──────────────────────────────────────
                if (!text.StartsWith("/") && !text.StartsWith("#") && !_codeMode)
                    UpdateSnippetSuggest(beforeText);
                else
                    CloseSnippetSuggest();
            };

            // ── 커서 이동/클릭 시 서식 버튼 상태 동기화 ────────────────
            InputBox.SelectionChanged += (_, _) =>
            {
                // _suppressFormatStateUpdate lets programmatic selection changes skip refreshing
                // the format buttons.
                if (!_suppressFormatStateUpdate)
                    UpdateFormatButtonState();
                // 커서가 이동해 트리거를 벗어나면 스냅코드 팝업 닫기
                if (_suggestIdx >= 0)
                {
                    var beforeCaret = new TextRange(InputBox.Document.ContentStart, InputBox.CaretPosition).Text;
                    // Re-tests the text before the caret against the suggestion token pattern
                    // after every caret move, not only after edits.
                    if (!_suggestTokenRegex.IsMatch(beforeCaret))
                        CloseSnippetSuggest();
                }
            };

            // ── 붙여넣기 ──────────────────
            DataObject.AddPastingHandler(InputBox, OnRichTextBoxPasting);

            SheetInput.ConfirmRequested += () => SendSheetAsync();
            // The collection is bound once here; later code changes its contents instead of
            // replacing it.
            TodoInputItemsList.ItemsSource = _todoInputItems;

            // ── 코드 모드 전용 이벤트 ────────────────────────────────────
            DataObject.AddPastingHandler(CodeInputBox, OnCodeInputBoxPasting);

            // Debounce: each code edit stops and restarts this timer, so highlighting runs only
            // after 100 ms without typing.
            _highlightDebounce = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _highlightDebounce.Tick += (_, _) =>
            {
                // Returns without stopping the timer, so during an IME composition it keeps
                // ticking every 100 ms and highlights once the composition ends.
                if (_imeComposing) return;           // IME 조합 중에는 하이라이트 보류
                _highlightDebounce.Stop();
                ApplyCodeHighlighting();
            };

            CodeInputBox.TextChanged += (_, _) =>
            {
                // When _suppressCodeHighlight is set, the change neither restarts highlighting nor
                // syncs to the view model.
                if (_suppressCodeHighlight) return;
                _highlightDebounce.Stop();
                _highlightDebounce.Start();

                if (_suppressSync) return;
                if (DataContext is not IRoomVm vm) return;
                var codeText = GetCodeInputText();
                _suppressSync = true;
                // Empty code gives an empty memo text; otherwise the text is wrapped by
                // CodeBlockParser.Format with the current language. The placeholder below is
                // updated only when this sync runs.
                vm.NewMemoText = string.IsNullOrEmpty(codeText) ? ""
                    : Behaviors.CodeBlockParser.Format(_codeLanguage, codeText);
                _suppressSync = false;

                CodeInputPlaceholder.Visibility = string.IsNullOrEmpty(codeText)
                    ? Visibility.Visible : Visibility.Collapsed;
            };

            // ── 창 레벨 박스 선택 이벤트 (Root 요소) ───────────────────
            PreviewMouseMove      += Root_PreviewMouseMove;
            // The preview (tunneling) versions reach this view before its child controls, so box
            // selection can track the mouse over any child.
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            LostMouseCapture      += Root_LostMouseCapture;

            // ── 창 레벨 Esc 키 — IsFocused 여부와 무관하게 항상 수신 ──────
            PreviewKeyDown += Root_PreviewKeyDown;

            // ── 창 레벨 좌클릭 ──
            PreviewMouseLeftButtonDown += Root_PreviewMouseLeftButtonDown;

            // ── DataContext 바인딩 ──────────────────────────────────
            DataContextChanged += (_, _) =>
            {
                // Selected tags are synced for any IRoomVm, but the handlers below are attached
                // only when the DataContext is a MainViewModel.
                if (DataContext is IRoomVm vmInitial) SyncSelectedTagsFromVm(vmInitial.NewMemoTagIds);
                if (DataContext is MainViewModel vm)
                {
                    WirePrependCallbacks(vm);
                    WireSharedListBehaviors(vm);
                    vm.PropertyChanged += (_, pe) =>
                    {
                        if (pe.PropertyName == nameof(MainViewModel.NewMemoTagIds))
                            SyncSelectedTagsFromVm(vm.NewMemoTagIds);
                    };
                    vm.JumpToMemoRequested += memoId =>
                    {
                        // Background priority runs after pending layout and render work, so the
                        // list reflects recent changes before the target memo is searched.
                        Dispatcher.BeginInvoke(DispatcherPriority.Background,
                            () =>
                            {
                                // MemoDisplayList에는 DateDividerItem 등도 섞여 있으므로 필터링
                                var target = vm.MemoDisplayList.OfType<MemoMessage>()
                                    .FirstOrDefault(x => x.Id == memoId);
                                // If no memo has that Id, the jump does nothing.
                                if (target == null) return;

                                _stickToBottom = false;   // 자동 최신 복귀 settling 무시
                                // Clears any pending scroll-to-bottom so it cannot pull the list
                                // away from the target.
                                _scrollBottomPending = false;

                                MemoList.ScrollIntoView(target);

                                // A second ScrollIntoView after the first pass's layout has run
                                // keeps the target in view if item positions shifted.
                                Dispatcher.BeginInvoke(DispatcherPriority.Background,
                                    () => MemoList.ScrollIntoView(target));

                                // The memo stays highlighted for 2.5 seconds; the timer stops
                                // itself after its first tick.
                                target.IsRightClickHighlighted = true;

                                var timer = new DispatcherTimer
                                {
                                    Interval = TimeSpan.FromSeconds(2.5)
                                };
                                timer.Tick += (_, _) =>
                                {
                                    target.IsRightClickHighlighted = false;
                                    timer.Stop();
                                };
                                timer.Start();
                            });
                    };

                    vm.PropertyChanged += (_, pe) =>
                    {
                        // One handler routes several view-model properties. HideChecked re-applies
                        // the hide UI, and a pinned message reserves 40 px of top padding in the
                        // list.
                        if (pe.PropertyName == nameof(IRoomVm.HideChecked)) ApplyHideCheckedUI();
                        else if (pe.PropertyName == nameof(IRoomVm.IsSelectionMode))
                            SelectionModeMenuItem.IsChecked = vm.IsSelectionMode;
                        else if (pe.PropertyName == nameof(IRoomVm.PinnedMessage))
                            MemoList.Padding = vm.PinnedMessage != null ? new Thickness(0, 40, 0, 0) : new Thickness(0);
                        else if (pe.PropertyName == nameof(IRoomVm.SelectedThreadRoom))
                        {
                            // On a room switch, edits are cancelled and inline dropdowns closed
                            // before the content area changes.
                            CancelAnyEdit(false);
                            CloseAllInlineDropdowns();

                            var roomId = vm.SelectedThreadRoom?.Id;
                            // Room kinds are checked in order: coding agent, browser, notepad, AI
                            // chat. The first match shows its panel; if none match, every visible
                            // special panel is hidden.
                            if (roomId != null && SettingsService.IsCodingAgentRoomUsable(roomId))
                                ShowTerminal(null);
                            else if (roomId != null && SettingsService.IsBrowserRoom(roomId))
                                ShowBrowser();
                            else if (roomId != null && SettingsService.IsNotepadRoom(roomId))
                                ShowNotepad();
                            else if (roomId != null && SettingsService.IsAiChatRoomUsable(roomId))
                                ShowAiChat();
                            else
                            {
                                if (_terminalVisible) HideTerminal();
                                if (_browserVisible)  HideBrowser();
                                if (_notepadVisible)  HideNotepad();
                                if (_aiChatVisible)   HideAiChat();
                            }

                            // The header is always refreshed, but the enter transition and input
                            // focus only run when a room is actually selected.
                            ApplyRoomTypeHeaderUI();
                            if (vm.SelectedThreadRoom is not null)
                            {
                                BeginRoomEnterTransition();
                                ScheduleRoomInputFocus();
                            }
                        }
                        else if (pe.PropertyName == nameof(IRoomVm.NewMemoText))
                        {
                            // This is the view-model-to-UI direction. The same flag stops
                            // ApplyNewMemoTextToUI's own TextChanged from writing back into
                            // NewMemoText.
                            if (_suppressSync) return;
                            _suppressSync = true;
                            ApplyNewMemoTextToUI(vm.NewMemoText ?? "");
                            _suppressSync = false;
                        }
                    };

                    // Sets the list filter and header for the MainViewModel that was just
                    // attached.
                    ApplyFilterBinding();
                    ApplyRoomTypeHeaderUI();
                }
            };
        }

        // ── 이전 메모 prepend 시 스크롤 위치 유지 ────────────────────────────────────
        private void WirePrependCallbacks(IRoomVm vm)
        {
            // Before older memos are inserted at the top, records the first realized item whose
            // bottom edge is below the viewport top (pos.Y + height > 0). For example, an item at
            // Y = -30 with height 50 is chosen, with offset -30.
            vm.OnBeforePrependOlder = () =>
            {
                _isPrepending = true;
                // _isPrepending is set even when no scroll viewer exists, and only the anchor
                // capture is skipped.
                if (_memoScroll == null) return;
                _prependAnchorItem = null;
                _prependAnchorOffset = 0;
                // Forces layout so the container positions are current before they are measured.
                _memoScroll.UpdateLayout();
                // 현재 뷰포트에 걸쳐 있는 첫 아이템을 anchor로 기록
                foreach (var item in MemoList.Items)
                {
                    // Items without a realized container (virtualized away) cannot be measured and
                    // are skipped.
                    if (MemoList.ItemContainerGenerator.ContainerFromItem(item)
                        is not FrameworkElement el) continue;
                    var pos = el.TranslatePoint(new System.Windows.Point(0, 0), _memoScroll);
                    if (pos.Y + el.ActualHeight > 0)
                    {
                        _prependAnchorItem = item;
                        _prependAnchorOffset = pos.Y;
                        break;
                    }
                }
            };

            // After insertion, at Render priority, the anchor is measured again and the scroll
            // offset is shifted by its movement. For example, an anchor moving from -30 to 970
            // gives delta 1000, which restores the view; shifts of 0.5 px or less are ignored.
            vm.OnAfterPrependOlder = () =>
            {
                // prepend 후 anchor 아이템의 위치 변화만큼 스크롤을 보정
                Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                {
                    try
                    {
                        if (_prependAnchorItem != null && _memoScroll != null)
                        {
                            MemoList.ScrollIntoView(_prependAnchorItem);
                            _memoScroll.UpdateLayout();
                            if (MemoList.ItemContainerGenerator.ContainerFromItem(_prependAnchorItem)
                                is FrameworkElement el)
                            {
                                var newPos = el.TranslatePoint(new System.Windows.Point(0, 0),
                                    _memoScroll);
                                var delta = newPos.Y - _prependAnchorOffset;
                                if (Math.Abs(delta) > 0.5)
                                    _memoScroll.ScrollToVerticalOffset(
                                        _memoScroll.VerticalOffset + delta);
                            }
                        }
                    }
                    finally
                    {
                        // In the finally block, the flag is always reset and the completion
                        // callback always runs, even if measuring throws.
                        _isPrepending = false;
                        vm.OnAfterPrependOlderCompleted?.Invoke();
                    }
                });
            };
        }

        // ── 포커스 헬퍼 ────────────────────────────────────────────────────

        private void ScheduleRoomInputFocus()
        {
            // Rooms shown as terminal, browser, notepad or AI chat do not use the memo input, so
            // no focus is queued for them.
            if (DataContext is not IRoomVm vm) return;
            var roomId = vm.SelectedThreadRoom?.Id;
            if (roomId == null) return;
            if (SettingsService.IsCodingAgentRoomUsable(roomId)
                || SettingsService.IsBrowserRoom(roomId)
                || SettingsService.IsNotepadRoom(roomId)
                || SettingsService.IsAiChatRoomUsable(roomId)) return;

            // ContextIdle runs after layout and input processing. Loaded and visible are rechecked
            // because the view may have gone away by then.
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                if (!IsLoaded || !IsVisible) return;
                FocusActiveInput();
            });
        }

        /// <summary>현재 모드에 맞는 입력 컨트롤로 포커스를 이동합니다.</summary>
        public void FocusActiveInput()
        {
            if (_codeMode)   { CodeInputBox.Focus(); MoveCodeInputCaretToEnd(); return; }
            if (_sheetMode)  { SheetInput.FocusFirstCell(); return; }
            if (_todoMode)   { TodoTitleInput.Focus(); return; }
            if (_timerMode)  { TimerMinInput.Focus(); return; }
            FocusInputBoxAtEnd();
        }

        /// <summary>포커스를 입력 컨트롤에서 뷰 자체(this)로 옮깁니다.</summary>
        private void DropInputFocus()
        {
            Focusable = true;      // 기본값이 false일 수 있으므로 보장
            Keyboard.Focus(this);
        }

        private void Msg_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Checking a memo while checked items are hidden re-filters asynchronously. A memo
            // whose upload has finished forces a scroll to the bottom.
            if (e.PropertyName == nameof(MemoMessage.Checked) && Vm.HideChecked)
                Dispatcher.InvokeAsync(RefreshFilter);
            if (e.PropertyName == nameof(MemoMessage.IsUploading))
            {
                if (sender is MemoMessage msg && !msg.IsUploading)
                    ScrollToBottomForced();
            }
        }

        private void ApplyFilterBinding()
        {
            if (DataContext is not IRoomVm vm) return;
            // The default view is shared by all bindings to the same collection, so this filter
            // applies to every control bound to MemoDisplayList that way.
            CollectionViewSource.GetDefaultView(vm.MemoDisplayList).Filter = FilterPredicate;
            ApplyHideCheckedUI();
        }

        private bool FilterPredicate(object item)
        {
            bool searchActive      = !string.IsNullOrEmpty(_searchQuery);

            if (item is MemoMessage msg)
            {
                // Hiding checked memos takes priority over search: a checked memo stays hidden
                // even if it matches the query.
                if (DataContext is IRoomVm vm && vm.HideChecked && msg.Checked) return false;
                if (searchActive)
                {
                    bool textMatch = msg.Content?.Contains(_searchQuery,
                        StringComparison.OrdinalIgnoreCase) == true;
                    // A leading '#' is stripped for tag matching, so "#work" matches tag names
                    // containing "work". A query of just "#" leaves an empty tag query and only
                    // text matching applies.
                    string tagQuery = _searchQuery.TrimStart('#');
                    bool tagMatch = tagQuery.Length > 0 &&
                                    msg.BubbleTags.Any(t => t.Name.Contains(tagQuery,
                                        StringComparison.OrdinalIgnoreCase));
                    return textMatch || tagMatch;
                }
                return true;
            }

            // While checked memos are hidden and no search is active, a date divider stays visible
            // only if some unchecked memo has a DateKey equal to its Label.
            if (item is DateDividerItem dd && !searchActive && DataContext is IRoomVm ddVm
                && ddVm.HideChecked)
            {
                return ddVm.MemoDisplayList.OfType<MemoMessage>()
                    .Any(m => m.DateKey == dd.Label && !m.Checked);
            }

            // During a search, dividers and other non-memo items are hidden; otherwise they are
            // shown.
            return !searchActive;
        }

        private void ScheduleDividerRefresh()
        {
            // Multiple requests are merged into one Background refresh. The conditions are checked
            // again when it runs, because hide or search state may have changed.
            if (_dividerRefreshScheduled) return;
            if (DataContext is not IRoomVm vm) return;
            if (!vm.HideChecked || !string.IsNullOrEmpty(_searchQuery)) return;
            _dividerRefreshScheduled = true;
            Dispatcher.BeginInvoke(() =>
            {
                _dividerRefreshScheduled = false;
                if (DataContext is IRoomVm vm2 && vm2.HideChecked
                    && string.IsNullOrEmpty(_searchQuery))
                    CollectionViewSource.GetDefaultView(vm2.MemoDisplayList).Refresh();
            }, DispatcherPriority.Background);
        }

        private void RefreshFilter()
        {
            if (DataContext is not IRoomVm vm) return;
            var view = CollectionViewSource.GetDefaultView(vm.MemoDisplayList);
            // Refresh re-runs FilterPredicate over every item before the count is taken.
            view.Refresh();
            UpdateSearchCount(view);
        }

        private void UpdateSearchCount(ICollectionView view)
        {
            if (string.IsNullOrEmpty(_searchQuery)) { SearchCount.Text = ""; return; }
            // Only memos pass the filter during a search, so the count equals the matching memos;
            // 3 matches shows "3건".
            int count = view.Cast<object>().Count();
            SearchCount.Text = $"{count}건";
        }

        private void SearchToggle_Click(object sender, RoutedEventArgs e) => ToggleSearchBar();
    }
}
