/*
 * Lets the user register folders, browse the top-level .md files of the selected folder, edit one
 * file at a time in an embedded editor host, compare edits against the last saved text, and ask an
 * AI service to rewrite the document. Folder paths and aliases persist through SettingsService,
 * and selecting a folder loads its file list and points a FileSystemWatcher at it. Watcher events
 * are posted to the dispatcher and either debounced into a list reload or checked against the open
 * file's disk text. The open file's state lives in _mdCurrentFilePath, _mdOriginalText,
 * _mdCurrentMarkdown and _mdDirty, kept in step by host events, and a null path means no file is
 * open. PreloadAsync wires the host before anything else works; StartWatching and StopWatching
 * gate watcher events, and PrepareCloseAsync, PrepareOpen and FinishSlide swap the host for a
 * bitmap snapshot during slide transitions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    public partial class MarkdownEditorView : UserControl, IDisposable
    {
        /// <summary>
        /// Raised only by the close button; what closing means is left to whoever subscribes.
        /// </summary>
        public event EventHandler? CloseRequested;

        /// <summary>
        /// Path of the open file, or null when no file is open; host event handlers and most
        /// editing actions return early while it is null.
        /// </summary>
        private string _mdCurrentFilePath = null;
        /// <summary>
        /// True while the editor holds edits not yet written. It is set from the host's
        /// MarkdownChanged event and cleared by save, baseline, open and clear.
        /// </summary>
        private bool _mdDirty = false;
        private DispatcherTimer _toastTimer = null;
        /// <summary>
        /// Baseline for the diff panel: the text as last loaded, saved or accepted from disk.
        /// </summary>
        private string _mdOriginalText = "";
        /// <summary>
        /// Latest editor text reported by the host; MdSave writes this and the AI request receives
        /// it.
        /// </summary>
        private string _mdCurrentMarkdown = "";

        /// <summary>
        /// Lets PreloadAsync subscribe to host events exactly once, even though it runs on Loaded
        /// and can also be called from outside first.
        /// </summary>
        bool _initialized = false;

        /// <summary>
        /// Text last read from or written to disk for the open file. MdHandleExternalEdit compares
        /// fresh reads against it to tell a real outside edit from an event caused by the same
        /// content.
        /// </summary>
        private string _mdDiskText = "";
        private DispatcherTimer _mdWatchDebounce = null;
        /// <summary>
        /// Blocks a second external-change prompt while one is showing, because one write can raise
        /// several Changed events and the dispatcher keeps running posted handlers while the modal
        /// dialog is open.
        /// </summary>
        private bool _mdExternalDialogOpen = false;
        /// <summary>
        /// Mirrors whether the panel is open; MdSetWatchFolder enables watcher events only when
        /// this is true.
        /// </summary>
        private bool _mdPanelOpen = false;
        /// <summary>
        /// No Path is set here; MdSetWatchFolder assigns the selected folder. Subdirectories are
        /// not included, matching the top-level file list.
        /// </summary>
        private readonly FileSystemWatcher _mdWatcher = new FileSystemWatcher
        {
            Filter = "*.md",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };

        /// <summary>
        /// Replaced wholesale on every reload, so selection flags are reapplied after each
        /// MdLoadFilesForDirectory call.
        /// </summary>
        private List<MdFileItem> _mdFiles = new List<MdFileItem>();
        private readonly ObservableCollection<MdFolderItem> _mdFolders = new ObservableCollection<MdFolderItem>();
        /// <summary>
        /// Press position relative to the window root, compared with the system drag thresholds
        /// once the pointer moves.
        /// </summary>
        private Point _mdFolderPressOrigin;
        /// <summary>
        /// Folder under the last press; cleared after the first move past the drag threshold
        /// whether or not a drag starts.
        /// </summary>
        private MdFolderItem _mdFolderPendingDrag;
        private MdFolderItem _mdSelectedFolder;
        /// <summary>
        /// Folder card borders made hit-test invisible during a drag so hover effects do not
        /// flicker; restored when the drag ends.
        /// </summary>
        private readonly List<Border> _mdHoverSuppressed = new List<Border>();
        /// <summary>
        /// Non-null only between a successful TryStartMdFolderDrag and FinishMdFolderDragAsync; the
        /// root mouse handlers act only while it is set.
        /// </summary>
        private ReorderDrag<MdFolderItem> _mdFolderDrag;
        /// <summary>
        /// While true, a second AI request is refused, the AI bar cannot be closed without force,
        /// and Escape cancels the request.
        /// </summary>
        private bool _mdAiBusy;
        private System.Threading.CancellationTokenSource _mdAiCts;
        /// <summary>
        /// Last host capture, reused by PrepareOpen to cover the host during an opening slide.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource _mdLastSnapshot;
        private List<MdDiffRow> _mdDiffRows = new List<MdDiffRow>();
        /// <summary>
        /// Row indexes in _mdDiffRows whose left or right text contains the matching find query;
        /// the paired index fields point into these lists, with -1 meaning no current match.
        /// </summary>
        private readonly List<int> _mdDiffMatchesL = new List<int>();
        private readonly List<int> _mdDiffMatchesR = new List<int>();
        private int _mdDiffMatchIndexL = -1;
        private int _mdDiffMatchIndexR = -1;

        /// <summary>
        /// The root mouse handlers carry a folder drag after mouse capture moves to this control.
        /// Watcher handlers are attached once here but fire only after EnableRaisingEvents is set.
        /// </summary>
        public MarkdownEditorView()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            PreviewMouseMove += MdRoot_PreviewMouseMove;
            PreviewMouseLeftButtonUp += MdRoot_PreviewMouseLeftButtonUp;
            LostMouseCapture += MdRoot_LostMouseCapture;

            // Create, delete and rename only change the file list, so they share the debounced
            // reload; Changed goes to the external-edit check instead.
            _mdWatcher.Created += MdOnFsListChanged;
            _mdWatcher.Deleted += MdOnFsListChanged;
            _mdWatcher.Renamed += MdOnFsRenamed;
            _mdWatcher.Changed += MdOnFsChanged;
        }

        /// <summary>
        /// Runs synchronously apart from the discarded EnsureReadyAsync task. It can be called
        /// before the control loads; the flag turns every later call, including the one from
        /// Loaded, into a no-op.
        /// </summary>
        public void PreloadAsync()
        {
            if (_initialized) return;
            _initialized = true;

            MdHost.MarkdownChanged += OnHostMarkdownChanged;
            MdHost.BaselineReady += OnHostBaseline;
            MdHost.SaveRequested += () => MdSave();
            // The theme is pushed each time the editor reports ready, and ThemeChanged pushes
            // later changes, so the host matches the app theme either way.
            MdHost.EditorReady += () => MdHost.ApplyTheme(App.CurrentTheme);
            App.ThemeChanged += OnAppThemeChanged;
            // Readiness is not awaited; MdOpenFile shows a loading overlay when the host is not
            // ready, and OnHostBaseline hides it.
            _ = MdHost.EnsureReadyAsync();

            // Restores the saved folders and selects one, which loads its files and starts the
            // watcher setup.
            MdInit();
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => PreloadAsync();

        private void OnAppThemeChanged(string theme) => MdHost.ApplyTheme(theme);

        /// <summary>
        /// Host updates are ignored while no file is open, so clearing the host text never marks an
        /// empty editor dirty. The save button follows the host's dirty flag.
        /// </summary>
        private void OnHostMarkdownChanged(string md, bool dirty)
        {
            if (_mdCurrentFilePath is null) return;
            _mdCurrentMarkdown = md;
            _mdDirty = dirty;
            MdSaveBtn.IsEnabled = dirty;
        }

        /// <summary>
        /// The host reports the text it treats as clean; this resets baseline, current text and
        /// dirty state, and removes the loading overlay that MdOpenFile showed for a host that was
        /// not ready yet.
        /// </summary>
        private void OnHostBaseline(string md)
        {
            if (_mdCurrentFilePath is null) return;
            _mdOriginalText = md;
            _mdCurrentMarkdown = md;
            _mdDirty = false;
            MdSaveBtn.IsEnabled = false;
            if (MdHostLoading.Visibility == Visibility.Visible) MdShowHostLoading(false);
        }

        /// <summary>
        /// The find shortcut acts only while the diff panel is visible; otherwise nothing happens.
        /// </summary>
        public void HandleFindShortcut()
        {
            if (_mdCurrentFilePath is null) return;
            if (MdDiffPanel.Visibility == Visibility.Visible) MdShowDiffFindBar();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Escape is consumed by the innermost open layer in this order: running AI request
        /// (cancelled), diff find bar, diff panel, AI bar, then the open file. It returns false
        /// only when no file is open, leaving Escape to the caller.
        /// </summary>
        public bool TryHandleEscape()
        {
            if (_mdAiBusy) { _mdAiCts?.Cancel(); return true; }
            if (MdDiffPanel.Visibility == Visibility.Visible)
            {
                if (MdDiffFindBar.Visibility == Visibility.Visible) MdCloseDiffFindBar();
                else MdCloseDiffPanel();
                return true;
            }
            if (MdAiBar.Visibility == Visibility.Visible && !_mdAiBusy)
            {
                MdCloseAiBar();
                return true;
            }
            if (MdTryCloseCurrentFile()) return true;
            return false;
        }

        /// <summary>
        /// While the host is visible the toast is delegated to the host; otherwise the overlay
        /// toast is used.
        /// </summary>
        private void ShowToast(string text)
        {
            if (MdHost.Visibility == Visibility.Visible)
            {
                MdHost.ShowToast(text);
                return;
            }
            MdToastText.Text = text;
            // Removing any running fade first matters because an active animation would override
            // the local Opacity value.
            MdToast.BeginAnimation(OpacityProperty, null);
            MdToast.Opacity = 1;
            if (_toastTimer == null)
            {
                _toastTimer = new DispatcherTimer();
            }

            // Restarting the timer gives a toast shown during another toast's window a full 1.4 s;
            // removing then adding the handler keeps exactly one subscription.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(1.4);
            _toastTimer.Tick -= ToastTick;
            _toastTimer.Tick += ToastTick;
            _toastTimer.Start();
        }

        /// <summary>
        /// After 1.4 s the overlay fades to 0 over 400 ms and holds there until the next ShowToast
        /// clears the animation.
        /// </summary>
        private void ToastTick(object sender, EventArgs e)
        {
            _toastTimer?.Stop();
            MdToast.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(400))));
        }

        /// <summary>
        /// A path already registered, compared case-insensitively, only gets its alias updated, so
        /// an empty name there removes the alias; a new path is appended and gets an alias only
        /// when a name was typed. Either way the list is rebuilt with that path selected.
        /// </summary>
        private void MdAddFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            var created = FolderShortcutDialog.ShowCreate(Window.GetWindow(this));
            if (created == null) return;
            string path = created.Path.Trim();
            if (string.IsNullOrWhiteSpace(path)) return;
            string name = created.Name.Trim();
            var dirs = SettingsService.LoadMarkdownEditorDirectories();
            if (dirs.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                MdSetAlias(path, name);
                MdRefreshFolderList(dirs, path);
                return;
            }
            dirs.Add(path);
            SettingsService.SaveMarkdownEditorDirectories(dirs);
            if (!string.IsNullOrWhiteSpace(name)) MdSetAlias(path, name);
            MdRefreshFolderList(dirs, path);
        }

        /// <summary>
        /// The alias key is matched case-insensitively to an existing entry so casing differences
        /// overwrite rather than duplicate. Example: stored key "C:\Notes" with alias "Work" called
        /// as ("c:\notes", "Home") updates the "C:\Notes" entry. An empty or whitespace alias
        /// deletes the entry.
        /// </summary>
        private static void MdSetAlias(string folderPath, string? alias)
        {
            var aliases = SettingsService.LoadMarkdownEditorAliases();
            var key = aliases.Keys.FirstOrDefault(k => string.Equals(k, folderPath, StringComparison.OrdinalIgnoreCase)) ?? folderPath;
            if (string.IsNullOrWhiteSpace(alias)) aliases.Remove(key);
            else aliases[key] = alias.Trim();
            SettingsService.SaveMarkdownEditorAliases(aliases);
        }

        /// <summary>
        /// The context menu item's Tag supplies the folder; without one the currently selected
        /// folder is edited.
        /// </summary>
        private void MdEditAlias_Click(object sender, RoutedEventArgs e)
        {
            MdFolderItem item = (sender as MenuItem)?.Tag as MdFolderItem ?? _mdSelectedFolder;
            if (item == null) return;

            var ctx = new FolderShortcut { Name = item.Alias, Path = item.FolderPath };
            var edited = FolderShortcutDialog.ShowEdit(ctx, Window.GetWindow(this));
            if (edited == null) return;

            string oldPath = item.FolderPath;
            string newPath = edited.Path.Trim();
            string newName = edited.Name.Trim();
            var dirs = SettingsService.LoadMarkdownEditorDirectories();

            // A changed path is refused if already registered; otherwise it replaces the old entry
            // in place so the saved order is kept, or is appended if the old one is gone. The old
            // alias is dropped and the last-used directory follows the change.
            if (!string.Equals(newPath, oldPath, StringComparison.OrdinalIgnoreCase))
            {
                if (dirs.Contains(newPath, StringComparer.OrdinalIgnoreCase))
                {
                    ConfirmDialog.Alert("오류", "이미 등록된 폴더 경로입니다.", iconKey: "IconMessageSquare");
                    return;
                }
                int idx = dirs.FindIndex(d => string.Equals(d, oldPath, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) dirs[idx] = newPath; else dirs.Add(newPath);
                SettingsService.SaveMarkdownEditorDirectories(dirs);
                MdSetAlias(oldPath, null);
                if (string.Equals(SettingsService.LoadMarkdownEditorDirectory(), oldPath, StringComparison.OrdinalIgnoreCase))
                    SettingsService.SaveMarkdownEditorDirectory(newPath);
            }

            // The alias is written under the new path every time, so clearing the name in the
            // dialog clears the alias.
            MdSetAlias(newPath, newName);
            MdRefreshFolderList(SettingsService.LoadMarkdownEditorDirectories(), newPath);
        }

        /// <summary>
        /// Removing a folder also drops its alias and, if it was the last-used directory, clears
        /// that setting. The first remaining folder is then selected; with none left, the empty
        /// state shows and the editor is cleared.
        /// </summary>
        private void MdRemoveFolder_Click(object sender, RoutedEventArgs e)
        {
            MdFolderItem item = (sender as MenuItem)?.Tag as MdFolderItem ?? _mdSelectedFolder;
            if (item == null) return;
            var dirs = SettingsService.LoadMarkdownEditorDirectories();
            dirs.RemoveAll(d => string.Equals(d, item.FolderPath, StringComparison.OrdinalIgnoreCase));
            SettingsService.SaveMarkdownEditorDirectories(dirs);
            MdSetAlias(item.FolderPath, null);
            if (string.Equals(SettingsService.LoadMarkdownEditorDirectory(), item.FolderPath, StringComparison.OrdinalIgnoreCase))
                SettingsService.SaveMarkdownEditorDirectory("");
            MdRefreshFolderList(dirs, dirs.FirstOrDefault());
        }

        private void MdFolderCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b || b.Tag is not MdFolderItem item) return;
            MdSelectFolder(item);
        }

        /// <summary>
        /// Items not in the current list, such as a card from before a rebuild, are ignored.
        /// Selection saves the folder as last used, reloads its files, which may prompt about
        /// unsaved edits, and repoints the watcher.
        /// </summary>
        private void MdSelectFolder(MdFolderItem item)
        {
            if (!_mdFolders.Contains(item)) return;
            foreach (var f in _mdFolders) f.IsSelected = f == item;
            _mdSelectedFolder = item;
            SettingsService.SaveMarkdownEditorDirectory(item.FolderPath);
            MdLoadFilesForDirectory(item.FolderPath);
            MdSetWatchFolder(item.FolderPath);
        }

        /// <summary>
        /// Rebuilds every folder item from the saved list, so earlier instances and their selection
        /// flags are discarded. Aliases are looked up here by exact key, unlike the
        /// case-insensitive match in MdSetAlias. A selectPath not found in the list selects
        /// nothing.
        /// </summary>
        private void MdRefreshFolderList(List<string> dirs, string selectPath = null)
        {
            var aliases = SettingsService.LoadMarkdownEditorAliases();
            _mdFolders.Clear();
            foreach (var d in dirs)
                _mdFolders.Add(new MdFolderItem(d, aliases.GetValueOrDefault(d)));
            MdFolderList.ItemsSource = _mdFolders;
            MdFolderEmptyState.Visibility = _mdFolders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // With no path to select and no folders, the file list and editor are emptied; with
            // folders but no path, the current file list stays as it was.
            if (selectPath != null) { SelectFolder(selectPath); return; }
            if (_mdFolders.Count == 0)
            {
                MdFileList.ItemsSource = null;
                MdEmptyState.Visibility = Visibility.Visible;
                MdClearEditor();
            }
        }

        private void SelectFolder(string path)
        {
            var item = _mdFolders.FirstOrDefault(f => string.Equals(f.FolderPath, path, StringComparison.OrdinalIgnoreCase));
            if (item != null) MdSelectFolder(item);
        }

        /// <summary>
        /// Lists the top-level .md files sorted case-insensitively; a missing folder gives an empty
        /// list and shows the empty state.
        /// </summary>
        private void MdLoadFilesForDirectory(string dir)
        {
            _mdFiles = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.md", SearchOption.TopDirectoryOnly)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new MdFileItem(f)).ToList()
                : new List<MdFileItem>();

            foreach (var f in _mdFiles)
                f.IsSelected = string.Equals(f.FilePath, _mdCurrentFilePath, StringComparison.OrdinalIgnoreCase);

            MdFileList.ItemsSource = _mdFiles;
            MdEmptyState.Visibility = _mdFiles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // If the open file lives in another folder than the one just loaded, the editor is
            // cleared after the unsaved-changes prompt; Cancel or a failed save keeps the file open.
            if (_mdCurrentFilePath != null &&
                !string.Equals(Path.GetDirectoryName(_mdCurrentFilePath), dir, StringComparison.OrdinalIgnoreCase))
            {
                if (_mdDirty)
                {
                    var c = MdConfirmSaveBeforeSwitch();
                    if (c == ConfirmChoice.Cancel) return;
                    if (c == ConfirmChoice.Primary) { MdSave(); if (_mdDirty) return; }
                }
                MdClearEditor();
            }
        }

        /// <summary>
        /// Exceptions from the watcher are swallowed, so a folder the watcher rejects never stops
        /// folder selection; a missing folder only turns events off.
        /// </summary>
        private void MdSetWatchFolder(string dir)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    _mdWatcher.Path = dir;
                    _mdWatcher.EnableRaisingEvents = _mdPanelOpen;
                }
                else
                {
                    _mdWatcher.EnableRaisingEvents = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Called when the panel opens: turns events on for the selected folder and reloads its
        /// files, then runs the external-edit check on the open file to catch changes made while
        /// events were off.
        /// </summary>
        public void StartWatching()
        {
            _mdPanelOpen = true;
            if (_mdSelectedFolder == null) return;
            MdSetWatchFolder(_mdSelectedFolder.FolderPath);
            MdLoadFilesForDirectory(_mdSelectedFolder.FolderPath);
            if (_mdCurrentFilePath != null) MdHandleExternalEdit(_mdCurrentFilePath);
        }

        /// <summary>
        /// Called when the panel closes; a pending debounced reload is also dropped.
        /// </summary>
        public void StopWatching()
        {
            _mdPanelOpen = false;
            try { _mdWatcher.EnableRaisingEvents = false; } catch { }
            _mdWatchDebounce?.Stop();
        }

        /// <summary>
        /// Watcher events arrive off the UI thread, so the work is posted to the dispatcher before
        /// any field or control is touched.
        /// </summary>
        private void MdOnFsListChanged(object sender, FileSystemEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(MdScheduleListRefresh));

        private void MdOnFsRenamed(object sender, RenamedEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(MdScheduleListRefresh));

        /// <summary>
        /// Each event restarts a 200 ms timer, so a burst of creates and deletes leads to one
        /// reload 200 ms after the last event.
        /// </summary>
        private void MdScheduleListRefresh()
        {
            _mdWatchDebounce ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _mdWatchDebounce.Stop();
            _mdWatchDebounce.Tick -= MdWatchDebounceTick;
            _mdWatchDebounce.Tick += MdWatchDebounceTick;
            _mdWatchDebounce.Start();
        }

        /// <summary>
        /// If the open file no longer exists after the reload, a toast is shown and the editor is
        /// cleared with no save prompt.
        /// </summary>
        private void MdWatchDebounceTick(object sender, EventArgs e)
        {
            _mdWatchDebounce?.Stop();
            if (_mdSelectedFolder != null) MdLoadFilesForDirectory(_mdSelectedFolder.FolderPath);
            if (_mdCurrentFilePath != null && !File.Exists(_mdCurrentFilePath))
            {
                ShowToast("열린 파일이 삭제되었습니다");
                MdClearEditor();
            }
        }

        private void MdOnFsChanged(object sender, FileSystemEventArgs e) =>
            Dispatcher.BeginInvoke(new Action(() => MdHandleExternalEdit(e.FullPath)));

        /// <summary>
        /// Only the open file matters. Its text is read with retries and compared ordinally with
        /// _mdDiskText, so a Changed event that follows this view's own save, or repeats of the
        /// same content, prompts nothing. Read failures are ignored silently.
        /// </summary>
        private void MdHandleExternalEdit(string fullPath)
        {
            if (_mdCurrentFilePath == null || _mdExternalDialogOpen) return;
            if (!string.Equals(fullPath, _mdCurrentFilePath, StringComparison.OrdinalIgnoreCase)) return;
            if (!File.Exists(_mdCurrentFilePath)) return;

            string disk;
            try { disk = MdReadAllTextRetry(_mdCurrentFilePath); }
            catch { return; }
            if (string.Equals(disk, _mdDiskText, StringComparison.Ordinal)) return;

            // The flag is set before the modal dialog and reset in finally, so it is cleared even
            // if showing the dialog throws.
            _mdExternalDialogOpen = true;
            ConfirmChoice choice;
            try
            {
                choice = ConfirmDialog.ShowThreeWay(
                    "외부에서 변경됨",
                    $"'{Path.GetFileName(_mdCurrentFilePath)}' 파일이 외부에서 변경되었습니다.\n어떤 내용을 적용할까요?",
                    "외부 내용 적용", "현재 편집 유지", "IconMessageSquare", false, false, true);
            }
            finally
            {
                _mdExternalDialogOpen = false;
            }
            // The disk text is recorded whatever the choice, so keeping the current edits does not
            // prompt again for the same disk content.
            _mdDiskText = disk;
            if (choice != ConfirmChoice.Primary) return;

            // Accepting makes the disk content both baseline and current text and loads it into
            // the host the same way MdOpenFile does.
            _mdOriginalText = disk;
            _mdCurrentMarkdown = disk;
            MdHost.SetMarkdown(disk, true);
            ShowToast("외부 변경 내용을 불러왔습니다");
        }

        /// <summary>
        /// Makes up to four reads: three attempts that sleep 30 ms after an IOException, such as a
        /// file still locked by its writer, then a final attempt whose exception reaches the
        /// caller. Other exception types escape at once.
        /// </summary>
        private static string MdReadAllTextRetry(string path)
        {
            for (int i = 0; i < 3; i++)
            {
                try { return File.ReadAllText(path); }
                catch (IOException) { System.Threading.Thread.Sleep(30); }
            }
            return File.ReadAllText(path);
        }

        /// <summary>
        /// Validation runs first: a folder must be selected and exist, and the name must be
        /// non-empty after dropping a typed .md suffix, contain no invalid file-name characters and
        /// not match an existing file. Example: " notes.md " trims to "notes.md", loses the suffix,
        /// and becomes dir\notes.md.
        /// </summary>
        private void MdAddFileBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_mdSelectedFolder == null)
            {
                ConfirmDialog.Alert("알림", "먼저 폴더를 선택하세요.", iconKey: "IconMessageSquare");
                return;
            }
            string dir = _mdSelectedFolder.FolderPath;
            if (!Directory.Exists(dir))
            {
                ConfirmDialog.Alert("오류", "폴더가 존재하지 않습니다.", iconKey: "IconMessageSquare");
                return;
            }
            string name = PromptDialog.Show("파일 추가", "새 파일 이름을 입력하세요.", suffix: ".md");
            if (string.IsNullOrWhiteSpace(name)) return;
            string typed = name.Trim();
            if (typed.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
                typed = typed[..^3];
            typed = typed.Trim();
            if (string.IsNullOrWhiteSpace(typed)) return;
            if (typed.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ConfirmDialog.Alert("오류", "파일 이름에 사용할 수 없는 문자가 포함되어 있습니다.", iconKey: "IconMessageSquare");
                return;
            }
            string path = Path.Combine(dir, typed + ".md");
            if (File.Exists(path))
            {
                ConfirmDialog.Alert("오류", $"같은 이름의 파일이 이미 존재합니다:\n{typed}.md", iconKey: "IconMessageSquare");
                return;
            }
            // The unsaved-changes prompt comes after validation, so a rejected name never asks
            // about saving.
            if (_mdDirty)
            {
                var c = MdConfirmSaveBeforeSwitch();
                if (c == ConfirmChoice.Cancel) return;
                if (c == ConfirmChoice.Primary) { MdSave(); if (_mdDirty) return; }
            }
            try { File.WriteAllText(path, ""); }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "파일 생성 실패: " + ex.Message, iconKey: "IconMessageSquare");
                return;
            }
            MdLoadFilesForDirectory(dir);
            // Selection is set here because during the reload _mdCurrentFilePath still pointed at
            // the previous file.
            foreach (var f in _mdFiles) f.IsSelected = string.Equals(f.FilePath, path, StringComparison.OrdinalIgnoreCase);
            MdOpenFile(path);
            MdHost.FocusEditor();
        }

        /// <summary>
        /// Hands the folder path to the shell so the system's default handler opens it; a missing
        /// folder is ignored.
        /// </summary>
        private void MdOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is not MdFolderItem item) return;
            if (!Directory.Exists(item.FolderPath)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = item.FolderPath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "폴더 열기 실패: " + ex.Message, iconKey: "IconMessageSquare");
            }
        }

        private void MdOpenFileExternal_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is not MdFileItem item) return;
            if (!File.Exists(item.FilePath)) return;
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = item.FilePath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "파일 열기 실패: " + ex.Message, iconKey: "IconMessageSquare");
            }
        }

        /// <summary>
        /// A cancelled prompt or a name equal to the old one ignoring case returns, so a change
        /// only in letter case counts as no change. After the move the open file's path follows the
        /// new name so later saves go there.
        /// </summary>
        private void MdRenameFile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is not MdFileItem item) return;
            string oldName = Path.GetFileNameWithoutExtension(item.FilePath);
            string newName = PromptDialog.Show("이름 바꾸기", "새 파일 이름을 입력하세요 (.md 제외)", oldName);
            if (newName == null || string.Equals(newName, oldName, StringComparison.OrdinalIgnoreCase)) return;
            if (newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ConfirmDialog.Alert("오류", "파일 이름에 사용할 수 없는 문자가 포함되어 있습니다.", iconKey: "IconMessageSquare");
                return;
            }
            string dir = Path.GetDirectoryName(item.FilePath);
            string newPath = Path.Combine(dir, newName + ".md");
            if (File.Exists(newPath))
            {
                ConfirmDialog.Alert("오류", $"같은 이름의 파일이 이미 존재합니다:\n{newName}.md", iconKey: "IconMessageSquare");
                return;
            }
            try
            {
                File.Move(item.FilePath, newPath);
                if (string.Equals(_mdCurrentFilePath, item.FilePath, StringComparison.OrdinalIgnoreCase))
                    _mdCurrentFilePath = newPath;
                MdLoadFilesForDirectory(dir);
            }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "이름 바꾸기 실패: " + ex.Message, iconKey: "IconMessageSquare");
            }
        }

        /// <summary>
        /// The file is deleted only after confirmation; if it was open, the editor is cleared
        /// without a save prompt before the list reloads.
        /// </summary>
        private void MdDeleteFile_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as MenuItem)?.Tag is not MdFileItem item) return;
            string name = Path.GetFileName(item.FilePath);
            var ask = ConfirmDialog.Show(
                "파일 삭제",
                $"'{name}'을(를) 삭제하겠습니까?\n삭제된 파일은 복구할 수 없습니다.",
                "삭제",
                "IconLogOut",
                true);
            if (!ask) return;

            try
            {
                File.Delete(item.FilePath);
                if (string.Equals(_mdCurrentFilePath, item.FilePath, StringComparison.OrdinalIgnoreCase))
                    MdClearEditor();
                string dir = Path.GetDirectoryName(item.FilePath);
                MdLoadFilesForDirectory(dir);
            }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "삭제 실패: " + ex.Message, iconKey: "IconMessageSquare");
            }
        }

        /// <summary>
        /// Unsaved edits are asked about first; Cancel, or a save that leaves the editor dirty,
        /// keeps the current file open.
        /// </summary>
        private void MdFileCard_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b || b.Tag is not MdFileItem item) return;
            if (_mdDirty)
            {
                var c = MdConfirmSaveBeforeSwitch();
                if (c == ConfirmChoice.Cancel) return;
                if (c == ConfirmChoice.Primary) { MdSave(); if (_mdDirty) return; }
            }
            foreach (var f in _mdFiles) f.IsSelected = f == item;
            MdOpenFile(item.FilePath);
        }

        /// <summary>
        /// A missing file opens as empty text, and a read failure clears the editor and alerts. On
        /// success baseline, current and disk text all start equal, the host is loaded and made
        /// editable, file buttons are enabled, and any diff panel is closed.
        /// </summary>
        private void MdOpenFile(string path)
        {
            _mdCurrentFilePath = path;
            _mdDirty = false;
            MdFileNameLabel.Text = Path.GetFileName(path);
            MdFileNameLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            string text;
            try { text = File.Exists(path) ? File.ReadAllText(path) : ""; }
            catch (Exception ex)
            {
                MdClearEditor();
                ConfirmDialog.Alert("오류", "파일 열기 실패: " + ex.Message, iconKey: "IconMessageSquare");
                return;
            }
            _mdOriginalText = text;
            _mdCurrentMarkdown = text;
            _mdDiskText = text;

            MdHost.SetMarkdown(text, true);
            MdHost.SetEditable(true);
            MdAiStatus.Visibility = Visibility.Collapsed;

            MdHostPlaceholder.Visibility = Visibility.Collapsed;
            MdHost.Visibility = Visibility.Visible;
            // The overlay stays up until OnHostBaseline reports the first baseline.
            if (!MdHost.IsReady) MdShowHostLoading(true);
            MdSaveBtn.IsEnabled = false;
            MdAiBtn.IsEnabled = true;
            MdDiffBtn.IsEnabled = true;
            MdCloseFileBtn.IsEnabled = true;
            MdCloseDiffPanel();
            // Dirty state is cleared again after the host calls, so the file opens clean whatever
            // the host reported in between.
            _mdDirty = false;
        }

        /// <summary>
        /// The spinner's RenderTransform must be a RotateTransform or the cast throws. On, it turns
        /// 0 to 360 degrees every 0.85 s without end; a null animation stops it.
        /// </summary>
        private void MdShowHostLoading(bool on)
        {
            MdHostLoading.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            var rt = (RotateTransform)MdHostLoadingSpinner.RenderTransform;
            if (on)
            {
                var a = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.85))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                };
                rt.BeginAnimation(RotateTransform.AngleProperty, a);
            }
            else
            {
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        private void MdAiBtn_Click(object sender, RoutedEventArgs e) => MdToggleAiBar();

        private void MdAiBox_GotFocus(object sender, RoutedEventArgs e) => MdAiStatus.Visibility = Visibility.Collapsed;

        /// <summary>
        /// Opening the bar focuses the instruction box and selects its text so a new instruction
        /// replaces the old one.
        /// </summary>
        private void MdToggleAiBar()
        {
            if (_mdCurrentFilePath is null) return;
            if (MdAiBar.Visibility == Visibility.Visible) { MdCloseAiBar(); return; }
            MdAnimateBarOpen(MdAiBar);
            MdAiBtn.Tag = "active";
            MdAiBox.Focus();
            MdAiBox.SelectAll();
        }

        /// <summary>
        /// force bypasses the busy check and skips focusing the editor; MdClearEditor and the end
        /// of a successful AI edit use it.
        /// </summary>
        private void MdCloseAiBar(bool force = false)
        {
            if (_mdAiBusy && !force) return;
            MdAiBtn.Tag = null;
            MdAnimateBarClose(MdAiBar);
            if (!force && _mdCurrentFilePath != null) MdHost.FocusEditor();
        }

        /// <summary>
        /// Enter without Shift submits; Shift+Enter falls through to the text box.
        /// </summary>
        private void MdAiBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                MdCloseAiBar();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                _ = MdAiRunAsync();
            }
        }

        /// <summary>
        /// The file path is captured before the await; if another file was opened or the editor
        /// cleared meanwhile, the result is discarded and shown as cancelled. A successful edit
        /// replaces the host text without saving, leaving the user to review and save.
        /// </summary>
        private async Task MdAiRunAsync()
        {
            if (_mdAiBusy || _mdCurrentFilePath is null) return;
            string instruction = MdAiBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(instruction)) { MdAiBox.Focus(); return; }

            string aiPath = _mdCurrentFilePath;
            // A fresh token source per request; TryHandleEscape cancels it, and the finally block
            // disposes it and clears busy state on every outcome.
            _mdAiCts = new System.Threading.CancellationTokenSource();
            MdSetAiBusy(true);
            bool applyOk = false;
            try
            {
                var edit = await MarkdownAiService.EditAsync(_mdCurrentMarkdown, instruction, _mdAiCts.Token);
                // If the editor was cleared, the current path is null and the comparison fails, so
                // the result is dropped.
                if (!string.Equals(aiPath, _mdCurrentFilePath, StringComparison.OrdinalIgnoreCase))
                {
                    MdSetAiStatus("취소됨", false);
                }
                else if (edit.Ok)
                {
                    // A null content is applied as an empty document.
                    _mdCurrentMarkdown = edit.Content ?? "";
                    MdHost.SetMarkdown(_mdCurrentMarkdown, false);
                    MdAiBox.Clear();
                    applyOk = true;
                }
                else
                {
                    MdSetAiStatus(edit.Reason ?? "문서 편집 요청만 처리할 수 있습니다.", false);
                }
            }
            catch (OperationCanceledException)
            {
                MdSetAiStatus("취소됨", false);
            }
            catch (Exception ex)
            {
                MdSetAiStatus(ex.Message, false);
            }
            finally
            {
                _mdAiCts?.Dispose();
                _mdAiCts = null;
                MdSetAiBusy(false);
            }

            // Runs after the finally block, so busy state is already off during the 900 ms pause
            // before the bar closes.
            if (applyOk)
            {
                MdSetAiStatus("수정 완료", true);
                ShowToast("AI 적용됨 — 검토 후 저장(Ctrl+S)");
                await Task.Delay(900);
                MdCloseAiBar(force: true);
                MdHost.FocusEditor();
            }
        }

        /// <summary>
        /// Busy disables the input box, hides any earlier status and spins the bar's spinner; the
        /// same RotateTransform requirement applies as for the loading spinner.
        /// </summary>
        private void MdSetAiBusy(bool busy)
        {
            _mdAiBusy = busy;
            MdAiBox.IsEnabled = !busy;
            MdAiSpinner.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (busy) MdAiStatus.Visibility = Visibility.Collapsed;
            var rt = (RotateTransform)MdAiSpinner.RenderTransform;
            if (busy)
            {
                var anim = new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.85))
                {
                    RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                };
                rt.BeginAnimation(RotateTransform.AngleProperty, anim);
            }
            else
            {
                rt.BeginAnimation(RotateTransform.AngleProperty, null);
            }
        }

        private void MdSetAiStatus(string text, bool ok)
        {
            MdAiStatus.Text = text;
            MdAiStatus.Foreground = ok
                ? (Brush)FindResource("SuccessBrush")
                : (Brush)FindResource("DangerBrush");
            MdAiStatus.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Measures the bar's natural height by restoring automatic height and forcing layout, with
        /// 53 as a fallback when layout yields 0, then animates from 0 to that height over 200 ms.
        /// </summary>
        private void MdAnimateBarOpen(Border bar)
        {
            bar.BeginAnimation(HeightProperty, null);
            bar.Height = double.NaN;
            bar.Visibility = Visibility.Visible;
            bar.UpdateLayout();
            double target = bar.ActualHeight > 0 ? bar.ActualHeight : 53;
            bar.Height = 0;
            var anim = new DoubleAnimation(0, target, new Duration(TimeSpan.FromMilliseconds(200)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            // Once finished, the animation is removed and automatic height restored so the bar can
            // resize with its content.
            anim.Completed += (_, _) =>
            {
                bar.BeginAnimation(HeightProperty, null);
                bar.Height = double.NaN;
            };
            bar.BeginAnimation(HeightProperty, anim);
        }

        /// <summary>
        /// A bar already hidden is left alone. Height is pinned to its current value before
        /// animating to 0 over 180 ms; on completion the bar collapses and gets automatic height
        /// back so the next open measures afresh.
        /// </summary>
        private void MdAnimateBarClose(Border bar)
        {
            if (bar.Visibility != Visibility.Visible) return;
            double current = bar.ActualHeight > 0 ? bar.ActualHeight : 53;
            bar.BeginAnimation(HeightProperty, null);
            bar.Height = current;
            var anim = new DoubleAnimation(current, 0, new Duration(TimeSpan.FromMilliseconds(180)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
            };
            anim.Completed += (_, _) =>
            {
                bar.Visibility = Visibility.Collapsed;
                bar.BeginAnimation(HeightProperty, null);
                bar.Height = double.NaN;
            };
            bar.BeginAnimation(HeightProperty, anim);
        }

        private void MdSaveBtn_Click(object sender, RoutedEventArgs e) => MdSave();

        /// <summary>
        /// A write failure alerts and returns with _mdDirty still true; callers rely on this by
        /// checking _mdDirty right after MdSave to detect a failed save.
        /// </summary>
        private void MdSave()
        {
            if (_mdCurrentFilePath is null) return;
            try { File.WriteAllText(_mdCurrentFilePath, _mdCurrentMarkdown); }
            catch (Exception ex)
            {
                ConfirmDialog.Alert("오류", "저장 실패: " + ex.Message, iconKey: "IconMessageSquare");
                return;
            }
            _mdOriginalText = _mdCurrentMarkdown;
            // Recording the written text as the disk text makes the watcher's Changed event for
            // this write a no-op in MdHandleExternalEdit. Write errors are shown in an alert and
            // leave the file dirty.
            _mdDiskText = _mdCurrentMarkdown;
            _mdDirty = false;
            MdSaveBtn.IsEnabled = false;
            MdHost.MarkClean();
            MdAiStatus.Visibility = Visibility.Collapsed;
            ShowToast("저장됨");
        }

        private void MdDiffBtn_Click(object sender, RoutedEventArgs e) => MdToggleDiffPanel();

        private void MdDiffCloseBtn_Click(object sender, RoutedEventArgs e) => MdCloseDiffPanel();

        /// <summary>
        /// The diff is computed once, from baseline to current text, when the panel opens and is
        /// not recomputed while it stays open. The ruler is drawn at Loaded priority so the canvas
        /// has a real height by then.
        /// </summary>
        private void MdToggleDiffPanel()
        {
            if (_mdCurrentFilePath is null) return;
            if (MdDiffPanel.Visibility == Visibility.Visible) { MdCloseDiffPanel(); return; }
            _mdDiffRows = MdLineDiff.Compute(_mdOriginalText, _mdCurrentMarkdown);
            MdDiffList.ItemsSource = _mdDiffRows;
            MdDiffScroll.ScrollToHome();
            MdHost.Visibility = Visibility.Collapsed;
            MdDiffPanel.Visibility = Visibility.Visible;
            MdDiffBtn.Tag = "active";
            Dispatcher.BeginInvoke(new Action(MdDrawDiffRuler), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Each non-equal row gets a mark at its proportional position, green for Added and red for
        /// any other kind. Example: 600 rows on a 300 px ruler give 0.5 px per row, so marks are 2
        /// px tall at i * 0.5; 30 rows give 10 px marks.
        /// </summary>
        private void MdDrawDiffRuler()
        {
            MdDiffRuler.Children.Clear();
            int n = _mdDiffRows.Count;
            double h = MdDiffRuler.ActualHeight;
            if (n == 0 || h <= 0) return;
            var green = TryFindResource("SuccessBrush") as Brush ?? Brushes.Green;
            var red = TryFindResource("DangerBrush") as Brush ?? Brushes.Red;
            double rowH = h / n;
            double markH = Math.Max(2, rowH);
            for (int i = 0; i < n; i++)
            {
                var kind = _mdDiffRows[i].Kind;
                if (kind == MdDiffKind.Equal) continue;
                var mark = new System.Windows.Shapes.Rectangle { Width = 10, Height = markH, RadiusX = 1, RadiusY = 1 };
                mark.Fill = kind == MdDiffKind.Added ? green : red;
                Canvas.SetLeft(mark, 2);
                Canvas.SetTop(mark, i * rowH);
                MdDiffRuler.Children.Add(mark);
            }
        }

        private void MdDiffRuler_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (MdDiffPanel.Visibility == Visibility.Visible) MdDrawDiffRuler();
        }

        /// <summary>
        /// Maps the click height to a scroll fraction: a click at y = 150 on a 300 px ruler scrolls
        /// to half of ScrollableHeight.
        /// </summary>
        private void MdDiffRuler_Click(object sender, MouseButtonEventArgs e)
        {
            double h = MdDiffRuler.ActualHeight;
            if (h <= 0) return;
            double ratio = Math.Clamp(e.GetPosition(MdDiffRuler).Y / h, 0, 1);
            MdDiffScroll.ScrollToVerticalOffset(ratio * MdDiffScroll.ScrollableHeight);
        }

        /// <summary>
        /// Does nothing if the panel is hidden. Closing clears find state, shows the host again and
        /// releases the rows and ruler marks.
        /// </summary>
        private void MdCloseDiffPanel()
        {
            if (MdDiffPanel.Visibility != Visibility.Visible) return;
            MdCloseDiffFindBar();
            MdDiffPanel.Visibility = Visibility.Collapsed;
            MdHost.Visibility = Visibility.Visible;
            MdDiffList.ItemsSource = null;
            MdDiffRuler.Children.Clear();
            _mdDiffRows = new List<MdDiffRow>();
            MdDiffBtn.Tag = null;
            if (_mdCurrentFilePath != null) MdHost.FocusEditor();
        }

        /// <summary>
        /// The right box takes focus, and both searches rerun with whatever text the boxes hold,
        /// which is empty after a previous close.
        /// </summary>
        private void MdShowDiffFindBar()
        {
            MdDiffFindBar.Visibility = Visibility.Visible;
            MdDiffFindBoxR.Focus();
            MdDiffFindBoxR.SelectAll();
            MdRunDiffFind(left: true, resetToFirst: true);
            MdRunDiffFind(left: false, resetToFirst: true);
        }

        private void MdCloseDiffFindBar()
        {
            MdDiffFindBar.Visibility = Visibility.Collapsed;
            MdDiffFindBoxL.Text = "";
            MdDiffFindBoxR.Text = "";
            foreach (var r in _mdDiffRows) { r.LeftActive = false; r.RightActive = false; }
            _mdDiffMatchesL.Clear();
            _mdDiffMatchesR.Clear();
            _mdDiffMatchIndexL = -1;
            _mdDiffMatchIndexR = -1;
            MdDiffFindCountL.Text = "";
            MdDiffFindCountR.Text = "";
        }

        private void MdDiffFindBoxL_TextChanged(object sender, TextChangedEventArgs e) => MdRunDiffFind(left: true, resetToFirst: true);
        private void MdDiffFindBoxR_TextChanged(object sender, TextChangedEventArgs e) => MdRunDiffFind(left: false, resetToFirst: true);
        private void MdDiffFindBoxL_KeyDown(object sender, KeyEventArgs e) => MdDiffFindKey(e, left: true);
        private void MdDiffFindBoxR_KeyDown(object sender, KeyEventArgs e) => MdDiffFindKey(e, left: false);

        /// <summary>
        /// Enter steps to the next match and Shift+Enter to the previous one.
        /// </summary>
        private void MdDiffFindKey(KeyEventArgs e, bool left)
        {
            if (e.Key == Key.Escape)
            {
                MdCloseDiffFindBar();
                MdDiffPanel.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                MdDiffFindStep(left, (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? -1 : +1);
                e.Handled = true;
            }
        }

        private void MdDiffFindPrevL_Click(object sender, RoutedEventArgs e) => MdDiffFindStep(left: true, dir: -1);
        private void MdDiffFindNextL_Click(object sender, RoutedEventArgs e) => MdDiffFindStep(left: true, dir: +1);
        private void MdDiffFindPrevR_Click(object sender, RoutedEventArgs e) => MdDiffFindStep(left: false, dir: -1);
        private void MdDiffFindNextR_Click(object sender, RoutedEventArgs e) => MdDiffFindStep(left: false, dir: +1);

        /// <summary>
        /// Clears that side's highlights and rebuilds its matches by case-insensitive substring
        /// search on each row. An empty query shows a blank counter and a query with no hits shows
        /// "0/0"; otherwise the first match is chosen, or the current index is kept clamped into
        /// range.
        /// </summary>
        private void MdRunDiffFind(bool left, bool resetToFirst)
        {
            var matches = left ? _mdDiffMatchesL : _mdDiffMatchesR;
            string query = (left ? MdDiffFindBoxL.Text : MdDiffFindBoxR.Text) ?? "";
            foreach (var r in _mdDiffRows)
            {
                if (left) r.LeftActive = false; else r.RightActive = false;
            }
            matches.Clear();
            if (query.Length > 0)
            {
                for (int i = 0; i < _mdDiffRows.Count; i++)
                {
                    string txt = left ? _mdDiffRows[i].LeftText : _mdDiffRows[i].RightText;
                    if (txt.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) matches.Add(i);
                }
            }
            var counter = left ? MdDiffFindCountL : MdDiffFindCountR;
            if (matches.Count == 0)
            {
                if (left) _mdDiffMatchIndexL = -1; else _mdDiffMatchIndexR = -1;
                counter.Text = query.Length > 0 ? "0/0" : "";
                return;
            }
            int next = resetToFirst ? 0 : Math.Clamp(left ? _mdDiffMatchIndexL : _mdDiffMatchIndexR, 0, matches.Count - 1);
            if (left) _mdDiffMatchIndexL = next; else _mdDiffMatchIndexR = next;
            MdApplyDiffMatch(left);
        }

        /// <summary>
        /// Steps with wrap-around. Example: 3 matches at index 0 stepping -1 gives ((-1 % 3) + 3) %
        /// 3 = 2, the last match.
        /// </summary>
        private void MdDiffFindStep(bool left, int dir)
        {
            var matches = left ? _mdDiffMatchesL : _mdDiffMatchesR;
            if (matches.Count == 0) return;
            int cur = left ? _mdDiffMatchIndexL : _mdDiffMatchIndexR;
            int next = ((cur + dir) % matches.Count + matches.Count) % matches.Count;
            if (left) _mdDiffMatchIndexL = next; else _mdDiffMatchIndexR = next;
            MdApplyDiffMatch(left);
        }

        /// <summary>
        /// At most one row per side is marked active, and the counter shows the 1-based position.
        /// </summary>
        private void MdApplyDiffMatch(bool left)
        {
            var matches = left ? _mdDiffMatchesL : _mdDiffMatchesR;
            int matchIndex = left ? _mdDiffMatchIndexL : _mdDiffMatchIndexR;
            foreach (var r in _mdDiffRows)
            {
                if (left) r.LeftActive = false; else r.RightActive = false;
            }
            int rowIdx = matches[matchIndex];
            if (left) _mdDiffRows[rowIdx].LeftActive = true; else _mdDiffRows[rowIdx].RightActive = true;
            (left ? MdDiffFindCountL : MdDiffFindCountR).Text = $"{matchIndex + 1}/{matches.Count}";
            // Posted at Background so the list has updated first; if virtualization has not
            // generated the row's container, nothing scrolls.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (MdDiffList.ItemContainerGenerator.ContainerFromIndex(rowIdx) is FrameworkElement fe)
                    fe.BringIntoView();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Returns to the no-file state: path and texts are reset, file buttons disabled, the AI
        /// bar and diff panel closed, and the host emptied, made read-only and hidden while keeping
        /// its layout. A running AI request is not cancelled here, but MdAiRunAsync drops its
        /// result because the path changed.
        /// </summary>
        private void MdClearEditor()
        {
            _mdCurrentFilePath = null;
            _mdDirty = false;
            _mdOriginalText = "";
            _mdCurrentMarkdown = "";

            foreach (var f in _mdFiles) f.IsSelected = false;
            MdFileNameLabel.Text = "파일을 선택하세요";
            MdFileNameLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            MdSaveBtn.IsEnabled = false;
            MdAiBtn.IsEnabled = false;
            MdDiffBtn.IsEnabled = false;
            MdCloseFileBtn.IsEnabled = false;
            MdCloseAiBar(true);
            MdCloseDiffPanel();
            MdHost.SetMarkdown("", true);
            MdHost.SetEditable(false);
            MdHost.Visibility = Visibility.Hidden;
            MdHostPlaceholder.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Before a closing slide the host is captured into a bitmap that takes its place; nothing
        /// changes if the host is not visible or the capture returns null.
        /// </summary>
        public async Task PrepareCloseAsync()
        {
            if (MdHost.Visibility != Visibility.Visible) return;
            var bmp = await MdHost.CaptureAsync();
            if (bmp is null) return;
            _mdLastSnapshot = bmp;
            MdHostSnapshot.Source = bmp;
            MdHostSnapshot.Visibility = Visibility.Visible;
            MdHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Before an opening slide the host is covered with the last snapshot, but only when a file
        /// is open and the diff panel is not showing.
        /// </summary>
        public void PrepareOpen()
        {
            if (_mdCurrentFilePath is null) return;
            if (MdDiffPanel.Visibility == Visibility.Visible) return;
            if (_mdLastSnapshot is null) return;
            MdHostSnapshot.Source = _mdLastSnapshot;
            MdHostSnapshot.Visibility = Visibility.Visible;
            MdHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// After a slide the host is shown again when appropriate, then after 90 ms the snapshot
        /// fades over 160 ms and is hidden with its opacity reset for the next slide.
        /// </summary>
        public void FinishSlide()
        {
            if (_mdCurrentFilePath != null &&
                MdDiffPanel.Visibility != Visibility.Visible)
                MdHost.Visibility = Visibility.Visible;

            var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(90) };
            hold.Tick += (_, _) =>
            {
                hold.Stop();
                var anim = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(160)))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                };
                anim.Completed += (_, _) =>
                {
                    MdHostSnapshot.Visibility = Visibility.Collapsed;
                    MdHostSnapshot.BeginAnimation(OpacityProperty, null);
                    MdHostSnapshot.Opacity = 1;
                };
                MdHostSnapshot.BeginAnimation(OpacityProperty, anim);
            };
            hold.Start();
        }

        /// <summary>
        /// Unsubscribing from the static App event keeps the App from holding this view alive;
        /// watcher and host are disposed and their errors ignored.
        /// </summary>
        public void Dispose()
        {
            App.ThemeChanged -= OnAppThemeChanged;
            try { _mdWatcher.EnableRaisingEvents = false; _mdWatcher.Dispose(); }
            catch (Exception) { }
            try { MdHost.Dispose(); }
            catch (Exception) { }
        }

        /// <summary>
        /// IsSelected raises PropertyChanged so a card's highlight updates without rebuilding the
        /// list.
        /// </summary>
        private sealed class MdFileItem : INotifyPropertyChanged
        {
            private bool _isSelected;

            public MdFileItem(string filePath) => FilePath = filePath;

            public string FilePath { get; }
            public string DisplayName => Path.GetFileName(FilePath);

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string name = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void MdCloseFileBtn_Click(object sender, RoutedEventArgs e) => MdTryCloseCurrentFile();

        /// <summary>
        /// Returns true whenever a file was open, even if the user cancelled or the save failed, so
        /// Escape counts as handled.
        /// </summary>
        private bool MdTryCloseCurrentFile()
        {
            if (_mdCurrentFilePath == null) return false;
            if (_mdDirty)
            {
                var c = MdConfirmSaveBeforeSwitch();
                if (c == ConfirmChoice.Cancel) return true;
                if (c == ConfirmChoice.Primary) { MdSave(); if (_mdDirty) return true; }
            }
            MdClearEditor();
            return true;
        }

        /// <summary>
        /// Callers treat Primary as save, Cancel as stay, and any other choice as discard the
        /// edits.
        /// </summary>
        private ConfirmChoice MdConfirmSaveBeforeSwitch()
        {
            string name = _mdCurrentFilePath != null ? Path.GetFileName(_mdCurrentFilePath) : "현재 파일";
            return ConfirmDialog.ShowThreeWay(
                "변경 사항 저장", $"'{name}'에 저장하지 않은 변경 사항이 있습니다.\n저장하시겠습니까?", "저장", "저장 안 함");
        }

        /// <summary>
        /// With no saved folders but an existing last-used directory, that directory becomes the
        /// first folder. The last-used directory is selected if set, else the first folder; a
        /// last-used path not in the list selects nothing.
        /// </summary>
        private void MdInit()
        {
            MdFolderList.ItemsSource = _mdFolders;
            var dirs = SettingsService.LoadMarkdownEditorDirectories();
            string lastDir = SettingsService.LoadMarkdownEditorDirectory();
            if (dirs.Count == 0 && !string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
            {
                dirs.Add(lastDir);
                SettingsService.SaveMarkdownEditorDirectories(dirs);
            }
            MdRefreshFolderList(dirs, lastDir.Length > 0 ? lastDir : dirs.FirstOrDefault());
        }

        /// <summary>
        /// FolderName trims trailing separators so "C:\Notes\" gives "Notes". A non-blank alias
        /// wins in DisplayName, and setting Alias raises DisplayName too so bound text refreshes.
        /// </summary>
        private sealed class MdFolderItem : INotifyPropertyChanged
        {
            private string _alias;
            private bool _isSelected;

            public MdFolderItem(string folderPath, string alias = null)
            {
                FolderPath = folderPath;
                _alias = alias ?? "";
            }

            public string FolderPath { get; }
            public string FolderName => Path.GetFileName(FolderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            public string Alias { get => _alias; set { _alias = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayName)); } }
            public string DisplayName => !string.IsNullOrWhiteSpace(_alias) ? _alias : FolderName;

            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnPropertyChanged(); }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void OnPropertyChanged([CallerMemberName] string name = null) =>
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// A press only records the folder and position; a drag can start later, in
        /// PreviewMouseMove.
        /// </summary>
        private void MdFolderCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Border b || b.Tag is not MdFolderItem item) return;
            _mdFolderPressOrigin = e.GetPosition(null);
            _mdFolderPendingDrag = item;
        }

        /// <summary>
        /// Once the pointer moves beyond the system drag distance on either axis, one drag start is
        /// tried and the pending folder cleared, so each press tries at most once.
        /// </summary>
        private void MdFolderCard_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_mdFolderDrag != null) return;
            if (e.LeftButton != MouseButtonState.Pressed || _mdFolderPendingDrag == null) return;
            if (sender is not Border b) return;
            var pos = e.GetPosition(null);
            var d = _mdFolderPressOrigin - pos;
            if (Math.Abs(d.X) <= SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(d.Y) <= SystemParameters.MinimumVerticalDragDistance) return;
            if (TryStartMdFolderDrag(b, _mdFolderPendingDrag))
            {
                _mdFolderDrag?.Update(e);
                e.Handled = true;
            }
            _mdFolderPendingDrag = null;
        }

        /// <summary>
        /// After capture moves to this control, moves arrive here and feed the active drag.
        /// </summary>
        private void MdRoot_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_mdFolderDrag != null) { _mdFolderDrag.Update(e); e.Handled = true; }
        }

        /// <summary>
        /// Releasing the button commits the drag.
        /// </summary>
        private async void MdRoot_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_mdFolderDrag == null) return;
            e.Handled = true;
            await FinishMdFolderDragAsync(commit: true);
        }

        /// <summary>
        /// Capture taken by anything other than this control ends the drag without committing.
        /// Capture released by FinishMdFolderDragAsync also lands here, but the drag field is
        /// already null by then.
        /// </summary>
        private void MdRoot_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (Mouse.Captured == this) return;
            if (_mdFolderDrag != null) _ = FinishMdFolderDragAsync(commit: false);
        }

        /// <summary>
        /// The card's visual parent is the row that moves. Capture goes to this control for its
        /// whole subtree so the root handlers receive moves and release, and card hit testing is
        /// switched off. Any exception leaves no drag.
        /// </summary>
        private bool TryStartMdFolderDrag(Border sourceCard, MdFolderItem source)
        {
            try
            {
                if (VisualTreeHelper.GetParent(sourceCard) is not FrameworkElement row) return false;
                row.UpdateLayout();
                _mdFolderDrag = ReorderDrag<MdFolderItem>.TryStart(
                    MdFolderList,
                    GetMdFolderRows().Select(r => (r.Item2, r.Item1)),
                    source,
                    row,
                    async (src, newIdx, _) =>
                    {
                        int oldIdx = _mdFolders.IndexOf(src);
                        if (oldIdx < 0) return;
                        // Example: with 4 folders a target of 7 becomes 3 and -1 becomes 0; an
                        // unchanged index saves nothing, otherwise the new order is saved.
                        int clamped = Math.Clamp(newIdx, 0, Math.Max(0, _mdFolders.Count - 1));
                        if (clamped == oldIdx) return;
                        _mdFolders.Move(oldIdx, clamped);
                        SettingsService.SaveMarkdownEditorDirectories(_mdFolders.Select(f => f.FolderPath).ToList());
                        await Task.CompletedTask;
                    },
                    sourceCard: sourceCard,
                    clampToRows: true);
                if (_mdFolderDrag == null) return false;

                Mouse.Capture(this, CaptureMode.SubTree);
                MdSuppressFolderHover(true);
                return true;
            }
            catch
            {
                _mdFolderDrag = null;
                return false;
            }
        }

        /// <summary>
        /// Fields are cleared before capture is released so the LostMouseCapture that follows finds
        /// no drag; the saved drag is then finished with the commit flag.
        /// </summary>
        private async Task FinishMdFolderDragAsync(bool commit)
        {
            var d = _mdFolderDrag;
            _mdFolderDrag = null;
            _mdFolderPendingDrag = null;
            MdSuppressFolderHover(false);
            if (Mouse.Captured == this) Mouse.Capture(null);
            if (d != null) await d.FinishAsync(commit);
        }

        /// <summary>
        /// Only borders named CardBorder are touched, and the same list is used to restore them.
        /// </summary>
        private void MdSuppressFolderHover(bool suppress)
        {
            if (suppress)
            {
                _mdHoverSuppressed.Clear();
                foreach (var b in FindVisualChildren<Border>(MdFolderList))
                {
                    if (b.Name != "CardBorder") continue;
                    b.IsHitTestVisible = false;
                    _mdHoverSuppressed.Add(b);
                }
            }
            else
            {
                foreach (var b in _mdHoverSuppressed)
                    b.IsHitTestVisible = true;
                _mdHoverSuppressed.Clear();
            }
        }

        /// <summary>
        /// Pairs each folder card's parent row with its item, in visual tree order; cards without a
        /// folder Tag or a FrameworkElement parent are skipped.
        /// </summary>
        private List<(FrameworkElement Row, MdFolderItem Item)> GetMdFolderRows()
        {
            var r = new List<(FrameworkElement, MdFolderItem)>();
            foreach (var b in FindVisualChildren<Border>(MdFolderList))
            {
                if (b.Name != "CardBorder") continue;
                if (b.Tag is not MdFolderItem item) continue;
                if (VisualTreeHelper.GetParent(b) is not FrameworkElement row) continue;
                r.Add((row, item));
            }
            return r;
        }

        /// <summary>
        /// Walks depth-first, yielding a matching child before its descendants; a null parent
        /// yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T t) yield return t;
                foreach (var nested in FindVisualChildren<T>(child))
                    yield return nested;
            }
        }
    }

}
