/*
 * Provides the attachment and file-handling side of the memo thread control: menu-item and icon
 * builders, action-panel fade animations, visual-tree lookups, file drag-and-drop into the input
 * card, share-URL restore and refresh, and saving or opening attachments. Dropped files are
 * filtered into PendingFileEntry items, confirmed in FileSendDialog and handed to the room view
 * model's SendDroppedFilesAsync. WireSharedListBehaviors subscribes to both message collections so
 * each new attachment gets its persisted signed URL back from SettingsService, and a 60-second
 * timer then refreshes messages that carry an expiry. Saving runs SafeFileName, then
 * ResolveUniqueFilePath, then DownloadToFileAsync, and records SavedLocalPath and IsSaved, which
 * OpenSavedAttachment_Click later reads. The fields _dragOverTimer and _sharedUrlTimer are shared
 * between handlers and are created or replaced on demand.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalkRemind_WPF.Models;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

// ────────────────────────────────────────────────────────────────────────
// MemoThreadView — UI-only chat-thread control.
// All state and actions live in IRoomVm implementations.
// ────────────────────────────────────────────────────────────────────────

public partial class MemoThreadView : UserControl
{
    // ── Shared WPF helpers ─────────────────────────────────────────────

    /// <summary>Build a context-menu item with icon + danger styling.</summary>
    private static MenuItem BuildMenuItem(string header, string iconKey, RoutedEventHandler onClick,
        bool isDanger = false, double iconSize = 14)
    {
        // When isDanger is set, the whole header text takes DangerBrush, and the icon stroke below
        // follows the same choice.
        var item = new MenuItem { Header = header };
        if (isDanger) item.Foreground = (Brush)Application.Current.FindResource("DangerBrush");

        // TryFindResource lets a missing icon key leave the item without an icon instead of
        // throwing, while the brush lookups use FindResource and throw if their keys are absent.
        if (Application.Current.TryFindResource(iconKey) is Geometry geo)
        {
            var brush = isDanger
                ? (Brush)Application.Current.FindResource("DangerBrush")
                : (Brush)Application.Current.FindResource("TextBrush");
            // The geometry is laid out in a 24×24 box and drawn as a round-capped 2px outline; a
            // transparent fill means only the stroke shows.
            var path = new System.Windows.Shapes.Path
            {
                Data = geo, Width = 24, Height = 24, Stretch = Stretch.Uniform,
                Stroke = brush, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent,
                SnapsToDevicePixels = true,
            };
            // The Viewbox scales the 24×24 path to iconSize; the default 14 gives a factor of
            // about 0.58, so the 2px stroke renders near 1.17px.
            item.Icon = new Viewbox { Width = iconSize, Height = iconSize, Stretch = Stretch.Uniform, Child = path };
        }

        // The handler is attached here, but the item is not placed in any menu; the caller adds
        // it.
        item.Click += onClick;
        return item;
    }

    /// <summary>Same as BuildMenuItem but accepts any UIElement as icon (e.g. Brain from Lucide).</summary>
    private static MenuItem BuildMenuItemWithIcon(string header, UIElement icon, RoutedEventHandler onClick,
        bool isDanger = false)
    {
        // The caller supplies the icon ready-made, so isDanger changes only the header colour and
        // leaves the icon as given.
        var item = new MenuItem { Header = header };
        if (isDanger) item.Foreground = (Brush)Application.Current.FindResource("DangerBrush");
        item.Icon = icon;
        item.Click += onClick;
        return item;
    }

    /// <summary>
    /// Picks the rotate icon for a cancel action and the check icon otherwise, always stroked with
    /// TextBrush.
    /// </summary>
    private static UIElement MakeCompleteIcon(bool isCancel, double size = 14)
    {
        var key = isCancel ? "IconRotateCcw" : "IconCheck";
        var color = (Brush)Application.Current.FindResource("TextBrush");
        if (Application.Current.TryFindResource(key) is Geometry geo)
        {
            var path = new System.Windows.Shapes.Path
            {
                Data = geo, Width = 24, Height = 24, Stretch = Stretch.Uniform,
                Stroke = color, StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round, Fill = Brushes.Transparent,
            };
            return new Viewbox { Width = size, Height = size, Stretch = Stretch.Uniform, Child = path };
        }
        // If the icon resource is missing, an empty 14×14 Grid keeps the icon slot's space so menu
        // items stay aligned.
        return new Grid { Width = 14, Height = 14 };
    }

    /// <summary>
    /// 이전 애니메이션을 초기화하고
    /// Opacity 0→1 + 오른쪽에서 슬라이드하는 페이드로 표시한다.
    /// </summary>
    private static void ShowActionPanel(StackPanel btns)
    {
        // Passing null removes any running opacity animation; otherwise the animated value would
        // override the local Opacity of 0 set next.
        btns.BeginAnimation(UIElement.OpacityProperty, null);
        btns.Opacity = 0;
        // A fresh transform starting 8px to the right is installed each time, so a half-finished
        // slide never carries over.
        var translate = new TranslateTransform(8, 0);
        btns.RenderTransform = translate;
        // The panel must be Visible before the animations start, or the fade would run unseen.
        btns.Visibility = Visibility.Visible;

        var ease = new System.Windows.Media.Animation.CubicEase
        { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        // The fade and the slide share the same 160ms duration and ease-out curve, so they finish
        // together.
        var dur = new Duration(TimeSpan.FromMilliseconds(160));

        btns.BeginAnimation(UIElement.OpacityProperty,
            new System.Windows.Media.Animation.DoubleAnimation(0, 1, dur) { EasingFunction = ease });
        // The slide animates the transform object rather than the panel, because X belongs to the
        // TranslateTransform.
        translate.BeginAnimation(TranslateTransform.XProperty,
            new System.Windows.Media.Animation.DoubleAnimation(8, 0, dur) { EasingFunction = ease });
    }

    /// <summary>애니메이션 리셋 + Collapsed.</summary>
    private static void HideActionPanel(StackPanel btns)
    {
        // The animation is cleared first so Opacity=0 actually applies; the offset is reset to 8px
        // so the next ShowActionPanel starts from the same state.
        btns.BeginAnimation(UIElement.OpacityProperty, null);
        btns.Opacity = 0;
        btns.RenderTransform = new TranslateTransform(8, 0);
        btns.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Walks depth-first and lazily: each child is yielded, then its descendants, before moving to
    /// the next sibling; the parent itself is never yielded, and a null parent gives an empty
    /// sequence.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent == null) yield break;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T t) yield return t;
            foreach (var descendant in FindVisualChildren<T>(child)) yield return descendant;
        }
    }

    /// <summary>Walk up the visual tree to find the nearest Grid named "BubbleRow".</summary>
    private static Grid? FindParentGrid(DependencyObject obj)
    {
        // Checks obj itself before climbing, so a BubbleRow grid passed in is returned directly;
        // the loop ends at the root, where GetParent yields null.
        while (obj != null)
        {
            if (obj is Grid g && g.Name == "BubbleRow") return g;
            obj = VisualTreeHelper.GetParent(obj);
        }
        return null;
    }

    /// <summary>Find a named child element within a grid.</summary>
    private static DependencyObject? FindInGrid(Grid? grid, string name)
    {
        if (grid == null) return null;
        // Only direct visual children are searched, not nested ones, and the first name match
        // wins.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(grid); i++)
        {
            var child = VisualTreeHelper.GetChild(grid, i);
            if (child is FrameworkElement fe && fe.Name == name) return child;
        }
        return null;
    }

    // ── Storage room ────────────────────────────────────────────────────

    private async void ViewRoomStorageBtn_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when no room is selected.
        var room = Vm.SelectedThreadRoom;
        if (room == null) return;
        // Prefers the window hosting this control and falls back to the application's main window;
        // if neither is a MainWindow, the click does nothing.
        var win = Window.GetWindow(this) as MainWindow
                  ?? Application.Current.MainWindow as MainWindow;
        if (win != null)
            await win.OpenStorageWithRoomAsync(room.Id);
    }

    // ── Input handlers ──────────────────────────────────────────────────

    private void SendBtn_Click(object sender, RoutedEventArgs e)
    {
        // Focus returns to the input so the user can keep typing after sending.
        Vm.SendMemoCommand.Execute(null);
        InputBox.Focus();
    }

    // ── File drag-and-drop ──────────────────────────────────────────────

    private void InputCard_DragOver(object sender, DragEventArgs e)
    {
        // Non-file drags return without setting Effects or Handled, leaving default handling in
        // place.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        // 메모장 방(특수방): 파일 링크 표시/드롭 비지원
        if (Vm?.SelectedThreadRoom?.Id is { } selectedRoomId
            && TalkRemind_WPF.Services.SettingsService.IsNotepadRoom(selectedRoomId)) return;
        // 특수방(베팅/금융): reverse-list(MainViewModel.UploadFilesCommand) 경로가 막혀 있어 DragOver부터 게이트
        if (IsSpecialRoom())
        {
            // Special rooms explicitly refuse the drop and mark the event handled, so the cursor
            // shows no-drop instead of copy.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            return;
        }
        e.Effects = DragDropEffects.Copy;
        ShowDropOverlay();
        // The timer is created once and reused; DragOver fires repeatedly while the pointer moves,
        // and the overlay hides 200ms after the last one, which covers drags that end without
        // DragLeave or Drop reaching this control.
        if (_dragOverTimer == null)
        {
            _dragOverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _dragOverTimer.Tick += (_, _) =>
            {
                _dragOverTimer.Stop();
                HideDropOverlay();
            };
        }
        // Stop followed by Start restarts the full 200ms countdown on every DragOver.
        _dragOverTimer.Stop();
        _dragOverTimer.Start();
        e.Handled = true;
    }

    private void InputCard_DragLeave(object sender, DragEventArgs e)
    {
        // DragLeave also fires when the pointer moves between child elements, so the overlay hides
        // only when the position falls outside this control; for example, X = -3 hides it, while X
        // = 50 inside keeps it for the timer to handle.
        var pos = e.GetPosition(this);
        if (pos.X < 0 || pos.Y < 0 || pos.X > ActualWidth || pos.Y > ActualHeight)
        {
            _dragOverTimer?.Stop();
            HideDropOverlay();
        }
    }

    private void InputCard_Drop(object sender, DragEventArgs e)
    {
        // The overlay is hidden first, so it disappears even when the drop is rejected below.
        HideDropOverlay();
        if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
        if (IsSpecialRoom()) return;

        // The drop is marked handled before the view-model check, so a drop that passes the checks
        // above is consumed even if it sends nothing.
        e.Handled = true;
        // 메인 창과 팝업 창 모두 자기 방으로 보낸다 (IRoomVm.SendDroppedFilesAsync).
        if (DataContext is not IRoomVm vm) return;
        // FileDrop data is expected as a string array of paths; anything else ends the drop.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;

        // Keeps non-empty paths that exist as files (folders fail File.Exists), then takes the
        // first 10; for example, 12 dropped items including one folder give 11 valid paths, of
        // which 10 are kept.
        var entries = paths.Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).Take(10)
            .Select(p => new PendingFileEntry(p, Path.GetFileName(p), DetectMime(p))).ToList();
        // The image filter runs after the 10-item cap, so when uploads are not allowed, 10 kept
        // files containing 3 images yield 3 entries even if later dropped files were images.
        if (!vm.CanUploadFiles) entries = entries.Where(en => en.IsImage).ToList();
        // With nothing left, no dialog is shown.
        if (entries.Count == 0) return;

        // UI 스레드로 즉시 복귀한 뒤 비동기 모달 실행
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The modal is posted at Background priority so it opens after the drop event has
            // finished and the drag source is released.
            var selected = FileSendDialog.Show(entries);
            // A cancelled dialog or an empty selection sends nothing.
            if (selected != null && selected.Count > 0)
                vm.SendDroppedFilesAsync(selected);
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ShowDropOverlay()
    {
        // The checks in ShowDropOverlay and HideDropOverlay skip redundant Visibility sets, since
        // DragOver calls them repeatedly.
        if (DropOverlay.Visibility != Visibility.Visible) DropOverlay.Visibility = Visibility.Visible;
    }

    private void HideDropOverlay()
    {
        if (DropOverlay.Visibility != Visibility.Collapsed) DropOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>InputCard Drop 시 뷰에서 큐 직접 추가. PendingFiles는 컬렉션 — 뷰에서 Add 가능.</summary>
    private void AddPendingFiles(IEnumerable<string> paths)
    {
        // Capacity is 10 pending files in total; when 10 or more are already queued, Take gets
        // zero or a negative count and yields nothing, while 7 queued allows 3 more paths.
        var remaining = 10 - Vm.PendingFiles.Count;
        foreach (var path in paths.Take(remaining))
        {
            // Skipped empty paths and rejected non-images still use up the Take budget; with room
            // for 3 and paths "", a.pdf, b.png and no upload permission, only b.png is added.
            if (string.IsNullOrEmpty(path)) continue;
            var entry = new PendingFileEntry(path, Path.GetFileName(path), DetectMime(path));
            if (Vm.CanUploadFiles || entry.IsImage)
                Vm.PendingFiles.Add(entry);
        }
        InputBox.Focus();
    }

    /// <summary>
    /// Matches on the lowercased extension, so "Photo.JPG" becomes image/jpeg; an unknown or
    /// missing extension becomes application/octet-stream.
    /// </summary>
    private static string DetectMime(string filePath) =>
        Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png", ".gif" => "image/gif",
            ".webp" => "image/webp", ".bmp" => "image/bmp", ".svg" => "image/svg+xml",
            ".pdf" => "application/pdf", ".txt" => "text/plain", ".zip" => "application/zip",
            ".json" => "application/json", ".xml" => "application/xml", ".csv" => "text/csv",
            _ => "application/octet-stream",
        };

    // ── Share attachment: 말풍선 공유 버튼과 같은 경로(R2UploadService.PresignAsync, 만료 포함) ──
    private void ShareAttachment_Click(object sender, RoutedEventArgs e) => ShareUrl_Click(sender, e);

    /// <summary>
    /// The message comes from Tag first, then from DataContext; without a shared URL the click does
    /// nothing.
    /// </summary>
    private void CopySharedUrl_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        var msg = (btn.Tag as MemoMessage) ?? (btn.DataContext as MemoMessage);
        if (msg == null || string.IsNullOrEmpty(msg.SharedUrl)) return;
        CopyTextWithToast(msg.SharedUrl);
    }

    /// <summary>
    /// Wires two collections: the display list for scrolling, divider updates and per-message
    /// property handlers, and the backing message list for signed-URL restore.
    /// </summary>
    private void WireSharedListBehaviors(IRoomVm vm)
    {
        vm.MemoDisplayList.CollectionChanged += (_, ce) =>
        {
            // Auto-scrolls only when no search is active, older items are not being prepended, and
            // the change is not a removal.
            if (string.IsNullOrEmpty(_searchQuery) && !_isPrepending
                && ce.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
                ScrollToBottom();
            // The divider refresh is scheduled on every change, including removals.
            ScheduleDividerRefresh();

            if (ce.NewItems != null)
            {
                foreach (var item in ce.NewItems.OfType<MemoMessage>())
                {
                    // Added items gain the property handler and removed items lose it below, so
                    // messages dropped from the list no longer call into this view.
                    item.PropertyChanged += Msg_PropertyChanged;
                    RestoreSignedUrl(item);
                }
            }
            if (ce.OldItems != null)
            {
                foreach (var item in ce.OldItems.OfType<MemoMessage>())
                    item.PropertyChanged -= Msg_PropertyChanged;
            }
        };
        // Items already present at wiring time need the handler too, because CollectionChanged
        // only reports later changes.
        foreach (var msg in vm.MemoDisplayList.OfType<MemoMessage>())
            msg.PropertyChanged += Msg_PropertyChanged;

        // Restore persisted signed URLs whenever the backing collection changes
        // (covers loads-after-first-render and thread switches)
        vm.MemoMessages.CollectionChanged += (_, me) =>
        {
            // New backing messages get their stored URL back; the display-list handler may restore
            // the same message again, which simply reloads the same stored value.
            if (me.NewItems != null)
                foreach (MemoMessage item in me.NewItems)
                    RestoreSignedUrl(item);
        };
        // Messages already loaded are restored at once.
        foreach (var msg in vm.MemoMessages)
            RestoreSignedUrl(msg);

        // Every wiring call starts the refresh timer against this view model.
        StartSharedUrlTimer(vm);
    }

    private void StartSharedUrlTimer(IRoomVm vm)
    {
        // The previous timer is stopped before it is replaced, so only one refresh loop ticks.
        _sharedUrlTimer?.Stop();
        _sharedUrlTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        _sharedUrlTimer.Tick += (_, _) =>
        {
            // Only messages with a positive expiry, which RestoreSignedUrl sets, are refreshed
            // each minute.
            foreach (var msg in vm.MemoMessages)
                if (msg.SharedUrlExpiry > 0)
                    msg.RefreshSharedUrlState();
        };
        _sharedUrlTimer.Start();
    }

    /// <summary>
    /// Splits the query on '&amp;' and '=' and returns the first "exp" value that parses as a long;
    /// for example, "?sig=x&amp;exp=123" gives 123.
    /// </summary>
    private static long GetExpFromUrl(string url)
    {
        try
        {
            foreach (string p in new Uri(url).Query.TrimStart('?').Split('&'))
            {
                var kv = p.Split('=');
                // A pair such as "exp=1=2" splits into three parts and is skipped.
                if (kv.Length == 2 && kv[0] == "exp" && long.TryParse(kv[1], out long v)) return v;
            }
        }
        catch { }
        // Returns 0 when exp is absent, unparsable, or the URL is not absolute, since the Uri
        // constructor throws and the exception is caught; callers treat 0 as expired.
        return 0;
    }

    /// <summary>
    /// Only attachment messages carry stored signed URLs.
    /// </summary>
    private static void RestoreSignedUrl(MemoMessage msg)
    {
        if (!msg.IsAttachment) return;
        var url = SettingsService.LoadSignedFileUrl(msg.Id);
        if (string.IsNullOrEmpty(url)) return;
        long exp = GetExpFromUrl(url);
        // Compared against current Unix seconds: with exp=100 and now=200, the stored URL is
        // deleted and the message stays unchanged; exp=0 is removed the same way.
        if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { SettingsService.RemoveSignedFileUrl(msg.Id); return; }
        // Setting the expiry as well puts the message into the timer's refresh loop.
        msg.SharedUrl = url; msg.SharedUrlExpiry = exp;
    }

    // ── Save attachment (다운로드) ────────────────────────────────────────────
    private async void SaveAttachment_Click(object sender, RoutedEventArgs e)
    {
        // The pattern requires a Button whose Tag is the message.
        if (sender is not Button { Tag: MemoMessage msg } btn) return;
        var attachment = msg.Attachment;
        if (attachment == null || string.IsNullOrEmpty(attachment.Url)) return;

        try
        {
            // Targets the Downloads folder under the user profile; CreateDirectory does nothing if
            // it already exists.
            var downloads = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);

            // The name is sanitized first, then numbered so an existing file is not overwritten.
            var safeName = SafeFileName(attachment.Name);
            var destPath = ResolveUniqueFilePath(downloads, safeName);

            // Both paths are made absolute, and the folder gets a trailing separator so a sibling
            // such as "Downloads2" cannot pass as inside "Downloads".
            var resolvedDest = Path.GetFullPath(destPath);
            var resolvedDir  = Path.GetFullPath(downloads) + Path.DirectorySeparatorChar;
            if (!resolvedDest.StartsWith(resolvedDir, StringComparison.OrdinalIgnoreCase))
            {
                ShowToast("저장 실패: 잘못된 파일명");
                return;
            }

            // The flag is set only after the checks; the finally block still runs on the early
            // return above and clears it.
            msg.IsDownloading = true;
            await DownloadToFileAsync(attachment.Url, destPath);

            // The saved state is recorded only after the write succeeds; on failure a toast shows
            // the exception message and IsSaved keeps its previous value.
            msg.SavedLocalPath = destPath;
            msg.IsSaved = true;   // ← 이제 "저장됨" 으로 전환
        }
        catch (Exception ex)
        {
            ShowToast("저장 실패: " + ex.Message);
        }
        finally
        {
            msg.IsDownloading = false;
        }
    }

    // ── Image attachment click (원본보기) ──────────────────────────────────
    private void AttachmentImage_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not MemoMessage msg) return;
        // With Ctrl held, the event is left unhandled so other handlers can receive it.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return; // Ctrl+click free-drags
        var attachment = msg.Attachment;
        // The click is ignored while uploading or when there is no image with a URL; it is marked
        // handled only when the viewer will open.
        if (msg.IsUploading || attachment == null || !attachment.IsImage || string.IsNullOrEmpty(attachment.Url)) return;
        e.Handled = true;

        OpenImageViewer(msg);
    }

    /// <summary>첨부 이미지가 있는 메모(전체, 날짜 무관) 중 현재 메시지 기준으로 이미지 뷰어를 연다(좌우 이동 지원).</summary>
    private void OpenImageViewer(MemoMessage msg)
    {
        // The gallery covers every message with an image URL, in collection order, regardless of
        // date.
        var imageMsgs = Vm.MemoMessages
            .Where(m => m.Attachment is { IsImage: true } a && !string.IsNullOrEmpty(a.Url))
            .ToList();
        // If the clicked message is not in the backing list, a single-image viewer opens instead.
        var idx = imageMsgs.IndexOf(msg);
        if (idx < 0)
        {
            ImageViewerDialog.Show(msg.Attachment!.Url!);
            return;
        }
        // The URL list lines up with imageMsgs, so idx selects the clicked image.
        var urls = imageMsgs.Select(m => m.Attachment!.Url!).ToList();
        ImageViewerDialog.Show(urls, idx);
    }

    private void AttachmentImageBox_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Expects a Border whose direct child is a Grid.
        if (sender is not Border border || border.Child is not Grid grid) return;
        var t = border.BorderThickness;
        // Inner size excludes the border: a 200×150 box with a 1px border gives 198×148 and a clip
        // radius of 11.
        var w = Math.Max(0, border.ActualWidth - t.Left - t.Right);
        var h = Math.Max(0, border.ActualHeight - t.Top - t.Bottom);
        if (w <= 0 || h <= 0) return;
        // The clip radius is 12 minus the left border thickness, floored at 0.
        var r = Math.Max(0, 12 - t.Left);
        // A new clip is built on every resize so the rounded rectangle follows the current size.
        grid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, w, h), r, r);
    }

    // ── 저장본 열기/폴더 표시/다른 이름 저장 ──────────────────────────────────
    private void OpenSavedAttachment_Click(object sender, RoutedEventArgs e)
    {
        // Requires a Button tagged with the message.
        if (sender is not Button { Tag: MemoMessage msg }) return;
        var path = msg.SavedLocalPath;
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            // If the file has gone missing, IsSaved is reset so the UI offers saving again.
            msg.IsSaved = false;               // 파일이 사라졌으면 다시 저장 상태로
            ShowToast("저장된 파일을 찾을 수 없습니다");
            return;
        }
        try
        {
            // Extensions in OpenableExtensions open in their default application through the
            // shell; any other file is shown selected in Explorer.
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (OpenableExtensions.Contains(ext))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            else
                Process.Start("explorer.exe", $"/select,\"{path}\"");  // 폴더에서 파일 선택
        }
        catch (Exception ex) { ShowToast("열기 실패: " + ex.Message); }
    }

    /// <summary>
    /// Save As writes wherever the user chooses; SafeFileName only supplies the suggested name.
    /// </summary>
    private async void SaveAttachmentAs_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MemoMessage msg }) return;
        var attachment = msg.Attachment;
        if (attachment == null || string.IsNullOrEmpty(attachment.Url)) return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = SafeFileName(attachment.Name),
            Title = "다른 이름으로 저장",
        };
        // ShowDialog returns a nullable bool, so anything other than true is treated as cancel.
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Uses the same downloading flag and saved-state updates as SaveAttachment_Click.
            msg.IsDownloading = true;
            await DownloadToFileAsync(attachment.Url, dlg.FileName);
            msg.SavedLocalPath = dlg.FileName;
            msg.IsSaved = true;
        }
        catch (Exception ex) { ShowToast("저장 실패: " + ex.Message); }
        finally { msg.IsDownloading = false; }
    }

    // ── 다운로드 유틸 (파일명 정리 + 같은 이름 자동 번호) ─────────────────────
    /// <summary>Path.GetFileName → 잘못된 문자 제거 → ".."→"download" → 빈칸이면 "download".</summary>
    private static string SafeFileName(string? name)
    {
        // GetFileName drops any directory parts, so "../a.txt" becomes "a.txt"; null is treated as
        // empty.
        var f = Path.GetFileName(name ?? "");
        char[] invalid = Path.GetInvalidFileNameChars();
        // Invalid characters are removed only when at least one is present; for example, "a?b.txt"
        // becomes "ab.txt".
        if (!string.IsNullOrWhiteSpace(f) && f.IndexOfAny(invalid) >= 0)
            f = new string(f.Where(c => Array.IndexOf(invalid, c) < 0).ToArray());
        // A blank name, ".", "..", or a name emptied by the filtering becomes "download".
        if (string.IsNullOrWhiteSpace(f) || f == "." || f == "..") f = "download";
        return f;
    }

    /// <summary>URL 내용을 destPath 에 저장한다.</summary>
    private static async Task DownloadToFileAsync(string url, string destPath)
    {
        // 첨부는 소형 파일 전제 → 한 번에 읽어 기록
        byte[] bytes = await _downloadClient.GetByteArrayAsync(url);
        // The whole body is held in memory, then written with WriteAllBytesAsync, which creates
        // the file or overwrites it.
        await File.WriteAllBytesAsync(destPath, bytes);
    }

    /// <summary>이름 충돌 시 name (1).ext — 최대 999까지. 못 찾으면 원본 경로 반환(덮어쓰기).</summary>
    private static string ResolveUniqueFilePath(string dir, string fileName)
    {
        // A free name is returned unchanged.
        var path = Path.Combine(dir, fileName);
        if (!File.Exists(path)) return path;

        var ext  = Path.GetExtension(fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);
        // Tries "name (1).ext" through "name (999).ext"; if report.pdf and report (1).pdf exist,
        // the result is report (2).pdf, and "a.tar.gz" is numbered as "a.tar (1).gz".
        for (int i = 1; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        // If all 999 numbers are taken, the original path is returned, and the download overwrites
        // it.
        return path;
    }

    // ── Link preview card → open URL ──────────────────────────────────────
    private void LinkPreviewCard_Click(object sender, MouseButtonEventArgs e)
    {
        // The URL comes from the Border's Tag.
        if (sender is Border card)
        {
            var url = card.Tag as string;
            // Only absolute http and https URLs are opened through the shell; other schemes are
            // ignored, and launch failures are swallowed.
            if (!string.IsNullOrEmpty(url)
                && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
        }
        // The click is marked handled whether or not a URL opened.
        e.Handled = true;
    }
}
