/*
 * Shows the rooms of the view model's selected folder in ThreadList through a private observable
 * collection. The collection is rebuilt when the folder changes and otherwise brought into line by
 * in-place remove, insert and move steps. Add-room menus create plain, coding-agent, AI-chat,
 * browser or notepad rooms, and card menus and buttons open, rename, pin, favorite or delete
 * rooms. Ctrl-click enters a selection mode whose checked rooms become the targets of those
 * actions. A press on a card becomes a ReorderDrag once the system drag distance is passed, and
 * the mouse-up either commits a reorder or moves the rooms to a sidebar folder button under the
 * cursor.
 */
using System.Collections.ObjectModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using TalkRemind_WPF.Models;
using Clipboard = System.Windows.Clipboard;
using ContextMenu   = System.Windows.Controls.ContextMenu;
using MenuItem      = System.Windows.Controls.MenuItem;
using Button        = System.Windows.Controls.Button;
using Application   = System.Windows.Application;
using CheckBox      = System.Windows.Controls.CheckBox;
using Visibility    = System.Windows.Visibility;
using Orientation   = System.Windows.Controls.Orientation;
using UserControl   = System.Windows.Controls.UserControl;
using Image         = System.Windows.Controls.Image;
using Point         = System.Windows.Point;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace TalkRemind_WPF.Views
{
    public partial class ThreadRoomListView : UserControl
    {
        /// <summary>
        /// Press position relative to the window (GetPosition(null)); later moves are compared with
        /// it against the system drag distances.
        /// </summary>
        private Point _pressOrigin;
        /// <summary>
        /// Room pressed but not yet dragged; cleared after one drag attempt or by FinishDragAsync.
        /// </summary>
        private ThreadRoom? _pendingDrag;
        /// <summary>
        /// Non-null while a reorder drag runs; the root mouse handlers act only in that state.
        /// </summary>
        private ReorderDrag<ThreadRoom>? _drag;
        /// <summary>
        /// Folder button target with a folder other than the dragged room's; when set at mouse-up,
        /// the drop moves rooms instead of reordering them.
        /// </summary>
        private Folder? _dropFolder;
        /// <summary>
        /// Folder id the list was last built for; UpdateThreadList compares it to choose a full
        /// rebuild or an in-place diff, and null forces the rebuild.
        /// </summary>
        private string? _threadListFolderId;
        /// <summary>
        /// Cards whose hit testing was turned off for a reorder drag, kept so exactly those are
        /// restored.
        /// </summary>
        private readonly List<Border> _hoverSuppressed = new();
        /// <summary>
        /// ThreadList is bound to this collection once and it is then changed in place, so reorders
        /// arrive as Move/Insert/Remove notifications.
        /// </summary>
        private readonly ObservableCollection<ThreadRoom> _threadListSource = new();
        private readonly List<Border> _bubbleDragSuppressed = new(); // tracks cards disabled during bubble drag

        public ThreadRoomListView()
        {
            InitializeComponent();
            // Bound once here; every later list change edits _threadListSource rather than
            // rebinding.
            ThreadList.ItemsSource = _threadListSource;
            DataContextChanged += OnDataContextChanged;
            // The drag handlers hang on the control root, so tunneling preview events reach them
            // before any card handler sees them.
            PreviewMouseMove += Root_PreviewMouseMove;
            PreviewMouseLeftButtonUp += Root_PreviewMouseLeftButtonUp;
            // If capture goes elsewhere, Root_LostMouseCapture cancels a running drag without
            // committing it.
            LostMouseCapture += Root_LostMouseCapture;
            App.FontScaleChanged += ApplyFolderIconNudge;
            // Applies the saved scale at load so the icon offset is right before any
            // FontScaleChanged event arrives.
            Loaded += (_, _) => ApplyFolderIconNudge(SettingsService.LoadFontScale());
            SettingsService.BrowserRoomLastUrlChanged += OnBrowserRoomLastUrlChanged;
            App.ThemeChanged += OnThemeChanged;
        }

        private void OnThemeChanged(string theme)
        {
            // Re-evaluates the Source binding of every image inside the list so card icons re-read
            // their source for the new theme without rebuilding the cards.
            foreach (var img in FindVisualChildren<Image>(ThreadList))
            {
                img.GetBindingExpression(Image.SourceProperty)?.UpdateTarget();
            }
        }

        /// <summary>
        /// Casts directly, so handlers that use Vm assume DataContext is a MainViewModel; the
        /// unchecked cast throws otherwise.
        /// </summary>
        private MainViewModel Vm => (MainViewModel)DataContext;
        /// <summary>
        /// Null when the control is not hosted in a MainWindow; CrossDrag.CursorOver then receives
        /// null.
        /// </summary>
        private FrameworkElement? Sidebar => Window.GetWindow(this) is MainWindow mw ? mw.SidebarPanel : null;
        /// <summary>
        /// Remembered so Vm_PropertyChanged can be detached from the previous view model when
        /// DataContext changes.
        /// </summary>
        private MainViewModel? _subscribedVm;

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaches first so the old view model no longer drives card suppression.
            if (_subscribedVm != null)
                _subscribedVm.PropertyChanged -= Vm_PropertyChanged;
            RefreshList();
            if (DataContext is MainViewModel vm)
            {
                _subscribedVm = vm;
                vm.PropertyChanged += Vm_PropertyChanged;
            }
            else
            {
                _subscribedVm = null;
            }
        }

        private void Vm_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Matched by string literal; the handler reads Vm, so it relies on DataContext still
            // being the view model.
            if (e.PropertyName == "IsBubbleDragging")
                SuppressSpecialRoomCards(Vm.IsBubbleDragging);
        }

        /// <summary>
        /// Dims special room cards (browser, Claude Code, OpenCode, notepad, AI chat) to 40% and
        /// disables their hit testing while a bubble drag runs. Restoring touches only the recorded
        /// cards, so cards created during the drag are left as they are.
        /// </summary>
        private void SuppressSpecialRoomCards(bool suppress)
        {
            if (suppress)
            {
                // Drops any earlier record before collecting, so one restore pass matches one
                // suppress pass.
                _bubbleDragSuppressed.Clear();
                foreach (var card in FindVisualChildren<Border>(ThreadList))
                {
                    // Only the card root border, named CardBorder, carries the room in Tag; other
                    // borders in the template are skipped.
                    if (card.Name != "CardBorder") continue;
                    if (card.Tag is not ThreadRoom room) continue;
                    if (SettingsService.IsBrowserRoom(room.Id) || SettingsService.IsClaudeCodeRoom(room.Id)
                        || SettingsService.IsOpenCodeRoom(room.Id) || SettingsService.IsNotepadRoom(room.Id)
                        || SettingsService.IsAiChatRoom(room.Id))
                    {
                        card.IsHitTestVisible = false;
                        card.Opacity = 0.4;
                        _bubbleDragSuppressed.Add(card);
                    }
                }
            }
            else
            {
                foreach (var card in _bubbleDragSuppressed)
                {
                    card.IsHitTestVisible = true;
                    card.Opacity = 1.0;
                }
                _bubbleDragSuppressed.Clear();
            }
        }

        private void OnBrowserRoomLastUrlChanged(string roomId, string url)
        {
            // Only rooms currently displayed are updated; other rooms get their URL from settings
            // on the next full rebuild in UpdateThreadList.
            var room = _threadListSource.FirstOrDefault(r => r.Id == roomId);
            if (room != null) room.BrowserLastUrl = url;
        }

        /// <summary>
        /// Font scale 0 lifts the folder header icon 2 px, and any other scale lifts it 1 px.
        /// </summary>
        private void ApplyFolderIconNudge(int scale) =>
            FolderHeaderIcon.RenderTransform = new TranslateTransform(0, scale == 0 ? -2 : -1);

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Vm.ClearFolderCommand.Execute(null);
        }

        private void ThreadScrollContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is not ContextMenu cm) return;
            // With no selected folder the menu closes at once, so no room can be added without a
            // folder.
            if (Vm.SelectedFolder == null) { cm.IsOpen = false; return; }
            bool useClaude = SettingsService.LoadUseClaudeCodeCli();
            bool useOpenCode = SettingsService.LoadUseOpenCodeCli();
            bool useBrowser = SettingsService.LoadUseWebBrowser();
            SetCodingAgentMenuVisibility(useClaude, useOpenCode);
            AddBrowserMenuItem.Visibility = useBrowser ? Visibility.Visible : Visibility.Collapsed;
            // The header reads "채팅방" when any other room kind is offered, otherwise "새 채팅방".
            AddChatRoomMenuItem.Header = useClaude || useOpenCode || useBrowser ? "채팅방" : "새 채팅방";
            // The boolean selects the dark-theme image for the "dark" and "midnight" themes; the
            // same image serves both OpenCode menu items.
            var img = ShellShortcutIconCatalog.GetImageSource("opencode_icon_black_50", SettingsService.Current.Theme is "dark" or "midnight");
            OpenCodeMenuIcon.Source = img;
            CodingAgentOpenCodeMenuIcon.Source = img;
        }

        private void CardBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Rebuilds the rounded clip (radius 9) on every size change, because a
            // RectangleGeometry has fixed bounds and would not follow the card.
            var border = (Border)sender;
            // Expects the card's child to be a Grid whose first child is the background Border;
            // any other layout is left unclipped.
            if (border.Child is Grid g && g.Children[0] is Border bgBorder)
            {
                bgBorder.Clip = new RectangleGeometry(new Rect(0, 0, border.ActualWidth, border.ActualHeight), 9, 9);
            }
        }

        // ── Drag support ───────────────────────────────────────────

        private void Root_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // While a drag runs, marking the move handled stops the tunneling event before it
            // reaches the card handlers.
            if (_drag != null)
            {
                _drag.Update(e);
                UpdateRoomDropTarget(e);
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Picks the drop target for a running drag. A folder button whose folder differs from the
        /// room's becomes the target and suspends the reorder animation. Over the list, or outside
        /// the sidebar, the target is cleared and reordering resumes. Over the sidebar but off any
        /// folder button, the previous target stays, so moving through gaps between buttons does
        /// not drop it.
        /// </summary>
        private void UpdateRoomDropTarget(MouseEventArgs e)
        {
            var src = _drag?.Source;
            var win = src == null ? null : Window.GetWindow(this);
            if (src == null || win == null) { _dropFolder = null; CrossDrag.ClearHighlight(); return; }
            var btn = CrossDrag.ButtonUnderCursor(win, "FolderBtn");
            // Hovering the room's own folder button does not count as a target, so that drop falls
            // through to a normal reorder.
            if (btn?.Tag is Folder hit && hit.Id != src.FolderId)
            {
                _dropFolder = hit;
                _drag?.SetSuspended(true);
                CrossDrag.Highlight(btn);
                return;
            }
            if (CrossDrag.CursorOver(ThreadList) || !CrossDrag.CursorOver(Sidebar))
            {
                _dropFolder = null;
                _drag?.SetSuspended(false);
                CrossDrag.ClearHighlight();
            }
        }

        /// <summary>
        /// Handled is set before any await so the mouse-up does not also reach the card click
        /// handler. The target and the dragged room are read first because FinishDragAsync clears
        /// those fields.
        /// </summary>
        private async void Root_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_drag == null) return;
            e.Handled = true;
            var moveFolder = _dropFolder;
            var draggedRoom = _drag.Source;
            if (moveFolder != null)
            {
                // Finishes without committing so the reorder callback does not run, then moves the
                // rooms; ActionTargets gives every checked room when the dragged one is checked in
                // selection mode.
                await FinishDragAsync(commit: false);
                var targets = ActionTargets(draggedRoom);
                foreach (var t in targets)
                    await Vm!.MoveThreadRoomToFolderAsync(t.Id, moveFolder.Id);
                if (Vm!.IsRoomSelectionMode) ExitRoomSelection();
                UpdateThreadList();
            }
            else
            {
                // Read before the awaited finish; the commit callback moves any checked
                // companions, and the selection is cleared afterwards.
                bool wasMulti = Vm!.IsRoomSelectionMode && draggedRoom.IsChecked;
                await FinishDragAsync(commit: true);
                if (wasMulti) ExitRoomSelection();
            }
        }

        private void Root_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // When this control still holds capture the event is ignored; otherwise any running
            // drag is cancelled without commit and not awaited.
            if (Mouse.Captured == this) return;
            if (_drag != null) _ = FinishDragAsync(commit: false);
        }

        private async Task FinishDragAsync(bool commit)
        {
            // All drag fields are cleared before the first await, so events arriving during
            // FinishAsync see no active drag.
            var drag = _drag;
            _drag = null;
            _pendingDrag = null;
            _dropFolder = null;
            CrossDrag.ClearHighlight();
            SuppressCardHover(false);
            // Capture is released only when this control owns it, leaving other capture holders
            // alone.
            if (Mouse.Captured == this) Mouse.Capture(null);
            // FinishAsync with commit runs the reorder callback given in TryStartDrag; the list
            // refresh follows so the new order shows.
            if (drag != null) await drag.FinishAsync(commit);
            if (commit) UpdateThreadList();
        }

        // ── 데이터 ────────────────────────────────────────────────

        private void RefreshList()
        {
            var vm = DataContext as MainViewModel;
            if (vm == null) return;

            // Any change to the selected folder, the room collection, the folder room count or
            // HideChecked refreshes the displayed list.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.SelectedFolder)) UpdateThreadList();
                else if (e.PropertyName is nameof(MainViewModel.ThreadRooms) or nameof(MainViewModel.FolderThreadRoomCount) or nameof(MainViewModel.HideChecked))
                    UpdateThreadList();
            };

            UpdateThreadList();
        }

        private void RebuildThreadList()
        {
            // Clearing the folder id sends UpdateThreadList down its full-rebuild path, which also
            // loads browser room URLs that the in-place path does not.
            _threadListFolderId = null; // force rebuild
            UpdateThreadList();
        }

        private void UpdateThreadList()
        {
            var vm = DataContext as MainViewModel;
            if (vm == null) return;

            var folder = vm.SelectedFolder;

            // Without a folder the list is emptied and only the no-folder empty state is shown.
            if (folder == null)
            {
                _threadListSource.Clear();
                _threadListFolderId = null;
                NoFolderEmptyState.Visibility = Visibility.Visible;
                NoThreadRoomsEmptyState.Visibility = Visibility.Collapsed;
                return;
            }

            // AI chat rooms are always left out of this list, even those just created from this
            // view.
            var filtered = vm.ThreadRoomsForFolder(folder.Id).Where(r => !SettingsService.IsAiChatRoom(r.Id)).ToList();

            // In the same-folder branch, for example, shown [A,B,C] with filtered [C,A,D]: the
            // backward removal pass drops B giving [A,C]; i=0 moves C from 1 to 0 giving [C,A];
            // i=1 leaves A; i=2 inserts D giving [C,A,D]. Removal runs from the end so RemoveAt
            // does not shift unvisited indexes.
            if (_threadListFolderId != folder.Id)
            {
                // 새 폴더 — 전체 재구성
                _threadListSource.Clear();
                foreach (var r in filtered)
                {
                    // Browser rooms show the last visited URL, falling back to the stored start
                    // URL, then to an empty string.
                    if (SettingsService.IsBrowserRoom(r.Id))
                        r.BrowserLastUrl = SettingsService.LoadBrowserRoomLastUrl(r.Id)
                            ?? SettingsService.LoadBrowserRoomUrl(r.Id) ?? "";
                    _threadListSource.Add(r);
                }
                _threadListFolderId = folder.Id;
            }
            else
            {
                // 같은 폴더 — 표시 순서를 filtered와 일치시킨다
                // 1) 빼진 항목 제거
                for (int i = _threadListSource.Count - 1; i >= 0; i--)
                    if (!filtered.Contains(_threadListSource[i]))
                        _threadListSource.RemoveAt(i);

                // 2) 새로 추가되거나 순서가 달라진 항목 이동
                for (int i = 0; i < filtered.Count; i++)
                {
                    var r = filtered[i];
                    int cur = _threadListSource.IndexOf(r);
                    // An index of -1 means the room is new to the list; inserting at i keeps every
                    // earlier position already matching filtered.
                    if (cur == -1)
                        _threadListSource.Insert(i, r);
                    else if (cur != i)
                        _threadListSource.Move(cur, i);
                }
            }

            NoFolderEmptyState.Visibility = Visibility.Collapsed;
            // The no-rooms state shows when the folder has no displayed rooms, which includes a
            // folder holding only AI chat rooms.
            NoThreadRoomsEmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the list's own context menu above the clicked button; setting IsOpen raises
        /// Opened, which recomputes item visibility and closes the menu again when no folder is
        /// selected.
        /// </summary>
        private async void AddThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            bool useClaude = SettingsService.LoadUseClaudeCodeCli();
            bool useOpenCode = SettingsService.LoadUseOpenCodeCli();
            bool useBrowser = SettingsService.LoadUseWebBrowser();
            SetCodingAgentMenuVisibility(useClaude, useOpenCode);
            AddBrowserMenuItem.Visibility = useBrowser ? Visibility.Visible : Visibility.Collapsed;
            AddNotepadMenuItem.Visibility = Visibility.Visible;
            var cm = ThreadScroll.ContextMenu;
            // Falls back to ThreadScroll as anchor when the sender is not a UIElement.
            cm.PlacementTarget = sender as UIElement ?? ThreadScroll;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            cm.IsOpen = true;
        }

        /// <summary>
        /// With both CLIs enabled only the combined coding-agent item shows; with one, only its own
        /// item shows; with neither, all three are hidden.
        /// </summary>
        private void SetCodingAgentMenuVisibility(bool useClaude, bool useOpenCode)
        {
            bool both = useClaude && useOpenCode;
            AddCodingAgentMenuItem.Visibility = both ? Visibility.Visible : Visibility.Collapsed;
            AddClaudeCodeMenuItem.Visibility = useClaude && !both ? Visibility.Visible : Visibility.Collapsed;
            AddOpenCodeMenuItem.Visibility = useOpenCode && !both ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void AddChatRoomMenu_Click(object sender, RoutedEventArgs e)
        {
            await CreateChatRoomAsync();
        }

        /// <summary>
        /// Adds a room and returns it. The new room is found by folder and title, because the add command
        /// yields no id; the title is cut as the command stores it. With duplicate titles, the newest
        /// CreatedAt is picked.
        /// </summary>
        private async Task<ThreadRoom?> AddThreadRoomAsync(string projectId, string folderId, string title)
        {
            await Vm!.AddThreadRoomCommand.ExecuteAsync((projectId, folderId, title));
            // Returns null when no room matches; every caller then stops before saving any room
            // settings.
            return Vm.ThreadRooms.Where(t => t.FolderId == folderId && t.Title == MainViewModel.NormalizeName(title))
                .OrderByDescending(t => t.CreatedAt).FirstOrDefault();
        }

        /// <summary>
        /// Creates a Claude Code room: the dialog supplies title and directory, and the room id
        /// keys the saved directory and a fresh GUID session id. Settings are then pushed through
        /// the Supabase client without awaiting, the list is rebuilt, and the room is selected.
        /// </summary>
        private async void AddClaudeCodeMenu_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;
            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }
            var result = ClaudeCodeRoomDialog.Show();
            if (result == null) return;
            var (title, dir) = result.Value;
            var room = await AddThreadRoomAsync(project.Id, folder.Id, title);
            if (room == null) return;
            SettingsService.SaveClaudeCodeRoomDir(room.Id, dir);
            SettingsService.SaveClaudeCodeRoomSession(room.Id, Guid.NewGuid().ToString());
            // The catch covers only exceptions thrown before SaveUserSettingsAsync returns its
            // task; the discarded task is not awaited.
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); }
            catch (Exception) { }
            RebuildThreadList();
            Vm.SelectedThreadRoom = room;
            await Vm.SelectThreadRoomAsync(room);
        }

        /// <summary>
        /// Same flow as the Claude Code room with the same dialog, but only the directory is stored
        /// and no session id is created.
        /// </summary>
        private async void AddOpenCodeMenu_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;
            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }
            var result = ClaudeCodeRoomDialog.Show();
            if (result == null) return;
            var (title, dir) = result.Value;
            var room = await AddThreadRoomAsync(project.Id, folder.Id, title);
            if (room == null) return;
            SettingsService.SaveOpenCodeRoomDir(room.Id, dir);
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); }
            catch (Exception) { }
            RebuildThreadList();
            Vm.SelectedThreadRoom = room;
            await Vm.SelectThreadRoomAsync(room);
        }

        /// <summary>
        /// The room is created and selected, but UpdateThreadList filters AI chat rooms out, so it
        /// does not appear in this list.
        /// </summary>
        private async void AddAiChatMenu_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;
            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }
            var result = ClaudeCodeRoomDialog.Show();
            if (result == null) return;
            var (title, dir) = result.Value;
            var room = await AddThreadRoomAsync(project.Id, folder.Id, title);
            if (room == null) return;
            SettingsService.SaveAiChatRoomDir(room.Id, dir);
            SettingsService.SaveAiChatRoomSession(room.Id, Guid.NewGuid().ToString());
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); }
            catch (Exception) { }
            RebuildThreadList();
            Vm.SelectedThreadRoom = room;
            await Vm.SelectThreadRoomAsync(room);
        }

        /// <summary>
        /// Stores the dialog URL as the room's start URL; the following rebuild uses it as
        /// BrowserLastUrl until a last URL is saved.
        /// </summary>
        private async void AddBrowserRoomMenu_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;
            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }
            var result = BrowserRoomDialog.Show();
            if (result == null) return;
            var (title, url) = result.Value;
            var room = await AddThreadRoomAsync(project.Id, folder.Id, title);
            if (room == null) return;
            SettingsService.SaveBrowserRoomUrl(room.Id, url);
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); }
            catch (Exception) { }
            RebuildThreadList();
            Vm.SelectedThreadRoom = room;
            await Vm.SelectThreadRoomAsync(room);
        }

        /// <summary>
        /// A new notepad takes its title from the dialog. Otherwise a share code is looked up
        /// first, and an unknown code shows an error and creates no room.
        /// </summary>
        private async void AddNotepadMenu_Click(object sender, RoutedEventArgs e)
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;
            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }

            var owner = Window.GetWindow(this);
            var result = NotepadOpenDialog.ShowDialog(owner);
            if (result == null) return;

            string? importedRtf = null;
            string title;
            if (result.Mode == NotepadOpenMode.New)
            {
                title = result.NewTitle;
            }
            else
            {
                var loaded = await ((App)Application.Current).Supabase.LoadMemoShareCodeAsync(result.ShareCode);
                if (loaded == null)
                {
                    ConfirmDialog.Alert("오류", $"공유 코드 '{result.ShareCode}'를 찾을 수 없습니다.", "확인");
                    return;
                }
                // A blank shared title falls back to the share code itself.
                title = string.IsNullOrWhiteSpace(loaded.Title) ? result.ShareCode : loaded.Title;
                importedRtf = loaded.Content;
            }

            var room = await AddThreadRoomAsync(project.Id, folder.Id, title);
            if (room == null) return;
            SettingsService.SaveNotepadRoom(room.Id);
            try { _ = ((App)Application.Current).Supabase.SaveUserSettingsAsync(SettingsService.ToDbRow(SettingsService.Current.Theme)); }
            catch (Exception) { }

            // Imported content is saved only after the room exists, since it is keyed by room id;
            // a failed save is ignored and the room stays.
            if (importedRtf != null)
                try { await ((App)Application.Current).Supabase.SaveNotepadContentAsync(room.Id, importedRtf); } catch { }

            RebuildThreadList();
            Vm.SelectedThreadRoom = room;
            await Vm.SelectThreadRoomAsync(room);
        }

        /// <summary>
        /// Creates a plain chat room; a null name from the prompt means the user cancelled and
        /// nothing happens.
        /// </summary>
        private async Task CreateChatRoomAsync()
        {
            var folder = Vm.SelectedFolder;
            var project = Vm.SelectedProject;

            if (folder == null || project == null)
            {
                ConfirmDialog.Alert("알림", "폴더를 먼저 선택하세요.", "확인");
                return;
            }

            var name = PromptDialog.Show("새 채팅", "채팅방 이름을 입력하세요 (최대 20자):");

            if (name != null)
            {
                await Vm!.AddThreadRoomCommand.ExecuteAsync((project.Id, folder.Id, name));
                UpdateThreadList();
            }
        }

        private async void ThreadRoom_Card_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border border || border.Tag is not ThreadRoom thread) return;
            // Ctrl is read when the click arrives, not from the earlier press.
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            // Ctrl or an active selection mode turns a click into a check toggle; Ctrl enters
            // selection mode, and unchecking the last checked room leaves it.
            if (ctrl || Vm!.IsRoomSelectionMode)
            {
                if (ctrl && !Vm.IsRoomSelectionMode) Vm.IsRoomSelectionMode = true;
                thread.IsChecked = !thread.IsChecked;
                if (!_threadListSource.Any(r => r.IsChecked))
                    Vm.IsRoomSelectionMode = false;
                e.Handled = true;
            }
            else if (Vm.IsRoomOpenAsPopup(thread.Id))
            {
                Vm.SelectedThreadRoom = thread;
                Vm.OpenAsPopup(thread);
            }
            else if (SettingsService.IsCodingAgentRoom(thread.Id) && !SettingsService.IsCodingAgentRoomUsable(thread.Id))
            {
                // 사용할 수 없는 코딩 에이전트 방은 열지 않음
            }
            else if (SettingsService.IsAiChatRoom(thread.Id))
            {
                // AI 채팅방은 여기서 열지 않음
            }
            else
            {
                Vm.SelectedThreadRoom = thread;
                await Vm.SelectThreadRoomAsync(thread);
            }
        }

        // 단일 동작(이름바꾸기/상단 고정/즐겨찾기/삭제)의 대상: 선택 모드에서 체크된 방이 여러 개면
        // 그 전부, 그 외엔 클릭한 방 하나
        private List<ThreadRoom> ActionTargets(ThreadRoom clicked) =>
            Vm!.IsRoomSelectionMode && clicked.IsChecked
                ? _threadListSource.Where(r => r.IsChecked).ToList()
                : new List<ThreadRoom> { clicked };

        /// <summary>
        /// Unchecks every displayed room before turning selection mode off, so no stale checks
        /// remain for the next selection.
        /// </summary>
        private void ExitRoomSelection()
        {
            foreach (var r in _threadListSource)
                r.IsChecked = false;
            Vm!.IsRoomSelectionMode = false;
        }

        // 선택 모드에서 빈 영역을 클릭하면 선택 해제 (카드나 체크박스 클릭은 자체 핸들러로 처리)
        private void ThreadScroll_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!Vm!.IsRoomSelectionMode) return;
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;

            // Walks up from the clicked element; a checkbox or card ancestor leaves the click to
            // their own handlers. The walk stops at the first non-visual element because
            // VisualTreeHelper.GetParent accepts only visuals.
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is CheckBox) return;
                if (d is Border b && b.Name == "CardBorder") return;
                if (d is not Visual && d is not System.Windows.Media.Media3D.Visual3D) break;
            }

            ExitRoomSelection();
        }

        private async void RenameThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            // Rename acts only on the clicked room, even when several are checked.
            if (sender is MenuItem { Tag: ThreadRoom r })
            {
                var result = PromptDialog.Show("이름 바꾸기", "새 이름 (최대 20자):", r.Title);

                if (result != null)
                {
                    await Vm!.RenameThreadRoomCommand.ExecuteAsync((r.Id, result));
                    UpdateThreadList();
                }
            }
        }

        private async void TogglePin_Click(object sender, RoutedEventArgs e)
        {
            ThreadRoom? r = null;
            // The toggle comes from either a context menu item or a card button; both carry the
            // room in Tag.
            if (sender is MenuItem { Tag: ThreadRoom t }) r = t;
            else if (sender is Button { Tag: ThreadRoom t2 }) r = t2;

            if (r == null) return;

            foreach (var target in ActionTargets(r))
                await Vm!.TogglePinCommand.ExecuteAsync(target.Id);
            UpdateThreadList();
            // Marks the click handled so a card button press does not also count as a card click.
            e.Handled = true;
        }

        private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
        {
            ThreadRoom? r = null;
            if (sender is MenuItem { Tag: ThreadRoom t }) r = t;
            else if (sender is Button { Tag: ThreadRoom t2 }) r = t2;

            if (r == null) return;

            foreach (var target in ActionTargets(r))
                await Vm!.ToggleFavoriteCommand.ExecuteAsync(target.Id);
            UpdateThreadList();
            e.Handled = true;
        }

        private async void DeleteThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ThreadRoom r }) return;

            var targets = ActionTargets(r);
            // The message names the room for one target and gives the count for several, e.g. "선택한
            // 3개 채팅방을 삭제하시겠습니까?" for three checked rooms.
            string msg = targets.Count == 1
                ? $"'{targets[0].Title}'을 삭제하시겠습니까?"
                : $"선택한 {targets.Count}개 채팅방을 삭제하시겠습니까?";
            var confirm = ConfirmDialog.Show("기록방 삭제", msg, "삭제", "IconTrash2", danger: true);

            if (confirm)
            {
                foreach (var t in targets)
                    await Vm!.DeleteThreadRoomCommand.ExecuteAsync(t.Id);
                // Selection is cleared after deletion so checks on removed rooms do not keep
                // selection mode alive.
                ExitRoomSelection();
                UpdateThreadList();
            }
        }

        private async void OpenThreadRoom_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ThreadRoom r }) return;

            // Opens like a card click but without the usability checks for coding-agent and AI
            // chat rooms.
            if (Vm!.IsRoomOpenAsPopup(r.Id))
            {
                Vm.SelectedThreadRoom = r;
                Vm.OpenAsPopup(r);
            }
            else
            {
                Vm.SelectedThreadRoom = r;
                await Vm.SelectThreadRoomAsync(r);
            }
        }

        private void OpenThreadRoomPopup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: ThreadRoom r }) return;
            // Always opens a popup, whatever the room's current open state.
            Vm!.OpenAsPopup(r);
        }

        // ── Drag to reorder ───────────────────────────────

        private void Card_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border card || card.Tag is not ThreadRoom room) return;
            // Ctrl presses are left to the click handler for selection and never start a drag.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control) return;
            if (IsInsideActionButton(e.OriginalSource as DependencyObject, card)) return;
            // Recorded in window coordinates to match the GetPosition(null) call in
            // Card_PreviewMouseMove.
            _pressOrigin = e.GetPosition(null);
            _pendingDrag = room;
        }

        // 카드 안의 버튼(고정/즐겨찾기)에서 누른 건 드래그가 아니라 버튼 클릭이다
        private static bool IsInsideActionButton(DependencyObject? source, Border card)
        {
            // The walk stops at the card itself, so buttons outside the card are not considered; a
            // non-visual element ends the walk with false.
            for (DependencyObject? d = source; d != null && d != card; d = VisualTreeHelper.GetParent(d))
            {
                if (d is Button) return true;
                if (d is not Visual && d is not System.Windows.Media.Media3D.Visual3D) return false;
            }
            return false;
        }

        private void Card_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_drag != null) return; // Root_PreviewMouseMove이 이미 처리 중
            if (e.LeftButton != MouseButtonState.Pressed || _pendingDrag is null) return;
            if (!(sender is Border card)) return;
            var diff = _pressOrigin - e.GetPosition(null);
            // Both offsets must stay within the system drag distances for the move to be ignored;
            // exceeding either one starts the drag.
            if (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance) return;

            if (TryStartDrag(card, _pendingDrag!))
            {
                _drag?.Update(e);
                e.Handled = true;
            }
            // Cleared whether or not the drag started, so one press makes at most one start
            // attempt.
            _pendingDrag = null;
        }

        /// <summary>
        /// Starts a reorder drag limited to rows in the same folder with the same pinned state, so
        /// a room never crosses the pinned boundary. In selection mode, other checked rows in that
        /// group ride along as extra drag rows and are left out of the row set the reorder works
        /// on. Any exception leaves no drag and returns false.
        /// </summary>
        private bool TryStartDrag(Border sourceCard, ThreadRoom source)
        {
            try
            {
                if (VisualTreeHelper.GetParent(sourceCard) is not FrameworkElement sourceRow) return false;
                // Forces layout so the row positions read by GetCardRows are current.
                sourceRow.UpdateLayout();

                var cardRows = GetCardRows()
                    .Where(r => r.Item2.Pinned == source.Pinned && r.Item2.FolderId == source.FolderId)
                    .ToList();

                bool multi = Vm!.IsRoomSelectionMode && source.IsChecked;

                var companions = new List<FrameworkElement>();
                var companionIds = new List<string>();
                if (multi)
                {
                    foreach (var cr in cardRows)
                    {
                        if (cr.Item2.IsChecked && cr.Item2.Id != source.Id)
                        {
                            companions.Add(cr.Item1);
                            companionIds.Add(cr.Item2.Id);
                        }
                    }
                }

                var multiRows = cardRows
                    .Where(r => !companionIds.Contains(r.Item2.Id))
                    .Select(r => (r.Item2, r.Item1));

                _drag = ReorderDrag<ThreadRoom>.TryStart(ThreadList, multiRows, source,
                    sourceRow,
                    async (src, newIdx, oldIdx) =>
                    {
                        // Rows are re-read at drop time because the layout may have changed since
                        // the drag began.
                        var allRows = GetCardRows()
                            .Where(r => r.Item2.Pinned == src.Pinned && r.Item2.FolderId == src.FolderId);
                        var allItems = allRows.Select(r => r.Item2).ToList();
                        var srcFiltered = allItems.Where(r => r.Id != src.Id).ToList();
                        // For example, with items [A,B,C,D] and B dragged, srcFiltered is [A,C,D]:
                        // newIdx 0 gives A with insertAfter true, 1 gives C with insertAfter true,
                        // 3 gives D with insertAfter false, and 4 or more is out of range and
                        // skipped.
                        if (newIdx < 0 || newIdx >= allItems.Count) return;
                        ThreadRoom targetRoom;
                        bool insertAfter;
                        if (newIdx < srcFiltered.Count)
                        {
                            targetRoom = srcFiltered[newIdx];
                            insertAfter = true;
                        }
                        else
                        {
                            targetRoom = srcFiltered[^1];
                            insertAfter = false;
                        }
                        await Vm!.ReorderThreadRoomAsync(src.Id, targetRoom.Id, insertAfter);
                        // Companions are reordered relative to the dragged room only after the
                        // dragged room has been placed.
                        if (companionIds.Count > 0)
                            await Vm.ReorderThreadRoomsAsync(companionIds, src.Id, false);
                    },
                    sourceCard: sourceCard, clampToRows: true,
                    extraDragRows: multi ? companions : null);

                if (_drag == null) return false;
                // SubTree capture keeps mouse moves and the release coming to the root handlers
                // even when the cursor leaves the control.
                Mouse.Capture(this, CaptureMode.SubTree);
                SuppressCardHover(true);
                return true;
            }
            catch (Exception)
            {
                _drag = null;
                return false;
            }
        }

        /// <summary>
        /// Turns off hit testing on every card during a drag so cards under the cursor do not react
        /// to hover; restoring affects only the recorded cards.
        /// </summary>
        private void SuppressCardHover(bool suppress)
        {
            if (suppress)
            {
                _hoverSuppressed.Clear();
                foreach (var card in FindVisualChildren<System.Windows.Controls.Border>(ThreadList))
                {
                    if (card.Name != "CardBorder") continue;
                    card.IsHitTestVisible = false;
                    _hoverSuppressed.Add(card);
                }
            }
            else
            {
                foreach (var card in _hoverSuppressed)
                    card.IsHitTestVisible = true;
                _hoverSuppressed.Clear();
            }
        }

        /// <summary>
        /// Collects every card row with its room and its top offset inside ThreadList, sorted top
        /// to bottom. Rows whose transform fails, such as those not connected to ThreadList, are
        /// skipped.
        /// </summary>
        private List<(FrameworkElement Row, ThreadRoom Item, double ListY)> GetCardRows()
        {
            var rows = new List<(FrameworkElement, ThreadRoom, double)>();
            foreach (var card in FindVisualChildren<Border>(ThreadList))
            {
                if (card.Name != "CardBorder") continue;
                if (card.Tag is not ThreadRoom room) continue;
                var row = VisualTreeHelper.GetParent(card) as FrameworkElement;
                if (row == null) continue;
                double y;
                try { y = row.TransformToAncestor(ThreadList).Transform(new Point(0, 0)).Y; }
                catch { continue; }
                rows.Add((row, room, y));
            }
            rows.Sort((a, b) => a.Item3.CompareTo(b.Item3));
            return rows;
        }

        /// <summary>
        /// Depth-first, parent before children, evaluated lazily; a null parent yields nothing, and
        /// a match is still searched for matching descendants.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t)
                    yield return t;
                foreach (var d in FindVisualChildren<T>(child))
                    yield return d;
            }
        }
    }
}
