/*
 * Creates a shareable link for a memo message's attachment when its share button is clicked. It
 * asks R2UploadService to presign the attachment URL, stores the link and its expiry on the
 * message, and saves the link in SettingsService under the message id.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TalkRemind_WPF.Helpers;
using TalkRemind_WPF.Models;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.Views
{
    public partial class MemoThreadView : UserControl
    {
        private async void ShareUrl_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            // The message comes from the button's Tag first and falls back to its DataContext.
            var msg = btn.Tag as MemoMessage ?? (btn.DataContext as MemoMessage);
            if (msg == null) return;
            var key = msg.Attachment?.Url;
            if (string.IsNullOrEmpty(key)) return;
            // Stops a second request while one is running or once a link already exists. IsSharing
            // is cleared in finally, so a failure allows a retry.
            if (msg.HasSharedUrl || msg.IsSharing) return;
            msg.IsSharing = true;
            try
            {
                // A null result means no link was made, so the user is notified and the message is
                // left unchanged.
                var url = await R2UploadService.PresignAsync(key);
                if (url == null) { (Application.Current as App)?.ShowNotification("", "URL 생성 실패 — 잠시 후 다시 시도해주세요"); return; }
                long exp = GetExpFromUrl(url);
                msg.SharedUrl = url;
                msg.SharedUrlExpiry = exp;
                SettingsService.SaveSignedFileUrl(msg.Id, url);
            }
            catch (Exception ex) { (Application.Current as App)?.ShowNotification("", "공유 오류: " + ex.Message); }
            finally { msg.IsSharing = false; }
        }
    }
}
