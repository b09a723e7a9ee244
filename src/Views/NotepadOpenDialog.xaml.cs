/*
 * Modal dialog that lets the user either name a new notepad or enter a share code to import one.
 * Each confirming path validates its box, records Mode plus the matching value, and sets
 * DialogResult, which closes the window; invalid input leaves it open.
 */
using System.Windows;
using System.Windows.Input;

namespace TalkRemind_WPF.Views;

/// <summary>
/// 메모장 열기 — 새로 만들기 또는 공유 코드로 가져오기 둘 중 하나를 선택한다.
/// </summary>
public partial class NotepadOpenDialog : Window
{
    public NotepadOpenMode Mode { get; private set; } = NotepadOpenMode.New;

    /// <summary>새 메모장 이름. Mode==New 일 때만 사용.</summary>
    public string NewTitle { get; private set; }

    /// <summary>공유 코드. Mode==Import 일 때만 사용.</summary>
    public string ShareCode { get; private set; }

    public NotepadOpenDialog()
    {
        InitializeComponent();
        Loaded += (_, _) => NewTitleBox.Focus();
    }

    /// <summary>
    /// Returns the instance only on a true result, so callers check for null, then read Mode and
    /// the matching property.
    /// </summary>
    public static NotepadOpenDialog? ShowDialog(Window owner)
    {
        var dlg = new NotepadOpenDialog { Owner = owner };
        return dlg.ShowDialog() == true ? dlg : null;
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void CreateBtn_Click(object sender, RoutedEventArgs e)
    {
        var title = NewTitleBox.Text.Trim();
        // An empty or whitespace title refocuses the box instead of closing the dialog.
        if (string.IsNullOrWhiteSpace(title)) { NewTitleBox.Focus(); return; }
        Mode = NotepadOpenMode.New;
        NewTitle = title;
        DialogResult = true;
    }

    private void ImportBtn_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed and upper-cased, so " ab12 " is stored as "AB12".
        var code = ShareCodeBox.Text.Trim().ToUpperInvariant();
        if (code.Length < 1) { ShareCodeBox.Focus(); return; }
        Mode = NotepadOpenMode.Import;
        ShareCode = code;
        DialogResult = true;
    }

    private void NewTitleBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same validation as the button; Escape cancels.
        if (e.Key == Key.Enter) CreateBtn_Click(sender, e);
        else if (e.Key == Key.Escape) DialogResult = false;
    }

    private void ShareCodeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) ImportBtn_Click(sender, e);
        else if (e.Key == Key.Escape) DialogResult = false;
    }
}
