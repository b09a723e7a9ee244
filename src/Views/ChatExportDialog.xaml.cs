/*
 * Shows a modal dialog for choosing chat export options and returns them. Show builds the dialog
 * from an initial set of options and attaches it to the main window when it can. It returns a
 * freshly built options object only when the dialog closes with a true result. The constructor
 * copies the initial values into the controls and then syncs the dependent checkbox state and the
 * preview text. Result reads the options back from the controls when the dialog closes.
 */
using System.Windows;
using System.Windows.Input;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Views;

public partial class ChatExportDialog : Window
{
    /// <summary>모달로 띄워 사용자 선택 옵션을 반환. 취소 시 null.</summary>
    public static ChatExportOptions? Show(ChatExportOptions initial)
    {
        var dialog = new ChatExportDialog(initial);
        // The owner is set only when a main window exists, has loaded, and is not this dialog.
        // Otherwise the dialog opens without an owner.
        if (Application.Current.MainWindow is { IsLoaded: true } main
            && !ReferenceEquals(main, dialog))
        {
            dialog.Owner = main;
        }
        // The Export button or Enter sets DialogResult to true, which yields options. Cancel,
        // Escape or closing the window gives false or null, so Show returns null.
        return dialog.ShowDialog() == true
            ? dialog.Result()
            : null;
    }

    private ChatExportDialog(ChatExportOptions initial)
    {
        InitializeComponent();

        // Any format other than Text checks the Markdown radio. The two assignments therefore
        // always leave exactly one radio checked.
        MdFormatRadio.IsChecked   = initial.Format != ExportFormat.Text;
        TxtFormatRadio.IsChecked  = initial.Format == ExportFormat.Text;
        NumberLinesChk.IsChecked  = initial.NumberLines;
        IncludeCheckedChk.IsChecked = initial.IncludeChecked;
        MarkCheckedChk.IsChecked  = initial.MarkChecked;
        IncludeDateTimeChk.IsChecked = initial.IncludeDateTime;
        IncludeBlocksChk.IsChecked   = initial.IncludeBlocks;

        // These run after every initial value is set, so the enabled state and the preview match
        // the initial options from the start.
        UpdateMarkCheckedEnabled();
        UpdatePreview();

        KeyDown += OnKeyDown;
    }

    /// <summary>
    /// MarkChecked is true only if IncludeChecked is also on. For example, Include off and Mark on
    /// gives MarkChecked false, even though the disabled box still looks checked.
    /// </summary>
    private ChatExportOptions Result() => new()
    {
        Format = TxtFormatRadio.IsChecked == true ? ExportFormat.Text : ExportFormat.Markdown,
        NumberLines = NumberLinesChk.IsChecked == true,
        IncludeChecked = IncludeCheckedChk.IsChecked == true,
        MarkChecked = IncludeCheckedChk.IsChecked == true && MarkCheckedChk.IsChecked == true,
        IncludeDateTime = IncludeDateTimeChk.IsChecked == true,
        IncludeBlocks = IncludeBlocksChk.IsChecked == true,
        // 첨부 이미지는 .txt/.md 텍스트 형식과 무관하므로 옵션에서 제거.
        IncludeAttachments = false,
    };

    private void IncludeChecked_Changed(object sender, RoutedEventArgs e)
    {
        UpdateMarkCheckedEnabled();
    }

    private void FormatRadio_Changed(object sender, RoutedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdateMarkCheckedEnabled()
    {
        // Returns early while MarkCheckedChk is still null, so the handler can run safely before
        // the control exists.
        if (MarkCheckedChk is null) return;
        var enabled = IncludeCheckedChk.IsChecked == true;
        MarkCheckedChk.IsEnabled = enabled;
        // A disabled box is also dimmed to 0.45 opacity.
        MarkCheckedChk.Opacity = enabled ? 1 : 0.45;
    }

    private void UpdatePreview()
    {
        if (PreviewFileName is null) return;
        var isTxt = TxtFormatRadio.IsChecked == true;
        PreviewFileName.Text = isTxt ? "채팅방_내보내기.txt" : "채팅방_내보내기.md";
        PreviewFileType.Text = isTxt ? "TXT 파일" : "Markdown 파일";
        PreviewFormatText.Text = isTxt ? "TXT" : "Markdown";
        // The date uses the current local time. It refreshes only on construction or when the
        // format changes.
        PreviewDateText.Text = DateTime.Now.ToString("yyyy.MM.dd HH:mm");
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Setting DialogResult closes the modal window. Handled stops the key from routing any
            // further.
            DialogResult = true;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            DialogResult = false;
            e.Handled = true;
        }
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void ExportBtn_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
