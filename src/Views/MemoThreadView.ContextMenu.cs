/*
 * Handles the memo thread's message context menu and its bulk-selection menu. Most per-message
 * handlers read the MemoMessage from the clicked MenuItem's DataContext, return silently when it
 * is not one, and then hand off to view-model commands, block parsers, the upload service or the
 * clipboard. Clipboard writes are queued on the Dispatcher at Background priority. Menu-close
 * handlers update _contextMenuOpen, _lastContextMenuCloseTime and the right-click highlight, which
 * this partial class shares with the rest of the view.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalkRemind_WPF.Behaviors;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views;

public partial class MemoThreadView : UserControl
{
    private async void OpenScheduleForMessageContext_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        await OpenScheduleForMessageAsync(msg);
    }

    private async void OpenShareItem_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        var imgUrl = msg.Attachment?.Url;
        // IsSharing stops a second presign request for the same message while one is still
        // running. Messages without an attachment URL are skipped.
        if (string.IsNullOrEmpty(imgUrl) || msg.IsSharing) return;
        msg.IsSharing = true;
        try
        {
            var url = await R2UploadService.PresignAsync(imgUrl);
            // Returning here still runs the finally block, so IsSharing is reset on a null result,
            // on an exception and on success.
            if (url is null) { ShowToast("URL 생성 실패"); return; }
            long exp = GetExpFromUrl(url);
            msg.SharedUrl = url;
            msg.SharedUrlExpiry = exp;
            // The signed URL is stored under the message id through SettingsService, and its
            // expiry is kept on the message next to it.
            SettingsService.SaveSignedFileUrl(msg.Id, url);
        }
        catch { ShowToast("URL 생성 실패"); }
        finally { msg.IsSharing = false; }
    }
    private async void ToggleCheck_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem mi && mi.DataContext is MemoMessage msg)
            await Vm.ToggleCheckCommand.ExecuteAsync(msg.Id);
    }

    private void PinMemo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        Vm.PinMemoCommand.Execute(msg.Id);
    }

    private void EditMemo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        StartInlineEdit(msg);
    }

    private async void DeleteMemo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        if (!ConfirmDialog.Show("삭제 확인", "이 메모를 삭제하시겠습니까?", "삭제", iconKey: "IconTrash2", danger: true)) return;
        await Vm.DeleteMemoCommand.ExecuteAsync(msg.Id);
    }

    private void MessageContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        _contextMenuOpen = false;
        // Along with clearing the open flag, this records when the menu closed so other members of
        // the view can read the time.
        _lastContextMenuCloseTime = DateTime.Now;
    }

    private void MessageContextMenuHighlight_Closed(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not MemoMessage highlightedMsg) return;
        // The highlight helper gets the message whose menu has just closed. Closing a menu for any
        // other DataContext does nothing.
        ClearRightClickHighlightIfCurrent(highlightedMsg);
    }

    private void CopyContext_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (ItemsControl.ItemsControlFromItemContainer(mi) is not ItemsControl ic) return;
        // The target message comes from the menu's PlacementTarget rather than the item's
        // DataContext. Because the cast uses as, msg can be null when it reaches the collector.
        if ((mi.Parent as ContextMenu)?.PlacementTarget is not FrameworkElement fe) return;
        var msg = fe.DataContext as MemoMessage;
        var copyableMsgs = CollectCopyableConsecutiveMessages(ic, msg);
        var text = string.Join("\n", copyableMsgs.Select(m => m.IsTableBlock ? TableBlockParser.ToTsv(TableBlockParser.TryParse(m.Content).Rows) : m.IsTodoBlock ? TodoBlockParser.ToFormattedText(m.Content) : CodeBlockParser.ToClipboardText(m.Content)));
        // At Background priority the copy runs after input and render work that is already queued,
        // not while the click is still being handled.
        Dispatcher.InvokeAsync(() => CopyTextWithToast(text), DispatcherPriority.Background);
    }

    private async void BulkCheck_Click(object sender, RoutedEventArgs e)
    {
        var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
        // Only unchecked messages are passed on. Already-checked selections are left as they are.
        var toCheck = selectedMsgs.Where(m => !m.Checked).ToList();
        // Selection mode ends before the await, so it closes even while the bulk update is still
        // running.
        Vm.IsSelectionMode = false;
        await Vm.BulkSetCheckedAsync(toCheck, true);
    }

    private async void BulkUncheck_Click(object sender, RoutedEventArgs e)
    {
        var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
        var toUncheck = selectedMsgs.Where(m => m.Checked).ToList();
        Vm.IsSelectionMode = false;
        await Vm.BulkSetCheckedAsync(toUncheck, false);
    }

    private async void BulkDelete_Click(object sender, RoutedEventArgs e)
    {
        var selectedMsgs = Vm.MemoMessages.Where(m => m.IsSelected).ToList();
        // An empty selection returns before any dialog is shown.
        if (selectedMsgs.Count == 0) return;
        if (!ConfirmDialog.Show("선택 삭제", $"선택한 {selectedMsgs.Count}개의 메모를 삭제하시겠습니까?", "삭제", iconKey: "IconTrash2", danger: true))
            return;
        Vm.IsSelectionMode = false;
        await Vm.BulkDeleteMemosAsync(selectedMsgs.Select(m => m.Id));
    }

    private void CopyCode_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        var text = CodeBlockParser.ToClipboardText(msg.Content);
        Dispatcher.InvokeAsync(() => CopyTextWithToast(text), DispatcherPriority.Background);
    }

    private void CopyUrl_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        var url = msg.Attachment?.Url;
        if (string.IsNullOrEmpty(url)) return;
        Dispatcher.InvokeAsync(() => CopyTextWithToast(url), DispatcherPriority.Background);
    }

    private async void SplitMemo_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        await Vm.SplitMemoByLinesAsync(msg.Id);
    }

    private void CopyImage_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.DataContext is not MemoMessage msg) return;
        var imgUrl = msg.Attachment?.Url;
        if (string.IsNullOrEmpty(imgUrl)) return;
        Dispatcher.InvokeAsync(async () =>
        {
            ShowToast("복사 중...");
            try
            {
                // The download runs on the thread pool, and the code after the await goes on in
                // the dispatcher callback. Any failure in downloading or decoding leads to the
                // failure toast.
                var bytes = await Task.Run(() => _downloadClient.GetByteArrayAsync(imgUrl));
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = new MemoryStream(bytes);
                // OnLoad decodes the whole stream during EndInit. Freeze then makes the bitmap
                // immutable before it is handed to the clipboard.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                System.Windows.Clipboard.SetImage(bmp);
                ShowToast("복사되었습니다");
            }
            catch { ShowToast("복사 실패"); }
        }, DispatcherPriority.Background);
    }
}
