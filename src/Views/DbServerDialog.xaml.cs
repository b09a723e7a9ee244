/*
 * A modal window collects a server name and an IP address, and both values are trimmed. The static
 * Show builds it, sets the main window as owner where possible, and returns the pair only when
 * DialogResult ends true. OK requires a non-blank IP and otherwise paints the IP frame red. Enter
 * and Escape in the inputs, and Escape anywhere in the window, lead to confirm or cancel. Focus
 * handlers swap frame brushes looked up from resources.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalkRemind_WPF.Views;

/// <summary>
/// DB管理サーバー編集用小窓 — 名前 + IPアドレスを入力させる。
/// </summary>
public partial class DbServerDialog : Window
{
    /// <summary>
    /// Trimmed on every read, so "  db1 " yields "db1". Show reads both values after the dialog has
    /// closed.
    /// </summary>
    public string ServerName => NameBox.Text.Trim();
    public string ServerIp => IpBox.Text.Trim();

    /// <param name="name">初期値(編集時)。</param>
    /// <param name="ip">初期値(編集時)。</param>
    public DbServerDialog(string name = "", string ip = "")
    {
        InitializeComponent();

        // Esc で破棄は窓全体で受ける
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
        };

        NameBox.Text = name;
        IpBox.Text = ip;

        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>サーバー編集小窓を表示。決定なら (名前, IP) を、破棄なら null を返す。</summary>
    public static (string Name, string Ip)? Show(string name = "", string ip = "")
    {
        var dlg = new DbServerDialog(name, ip);
        var owner = Application.Current.MainWindow;
        // Owner is assigned only when a main window exists, has loaded, and is not this dialog
        // itself.
        if (owner is { IsLoaded: true } && owner != dlg) dlg.Owner = owner;
        // ShowDialog returns bool?, so only true yields the tuple, while false or null both give
        // null.
        return dlg.ShowDialog() == true ? (dlg.ServerName, dlg.ServerIp) : null;
    }

    private void OkBtn_Click(object sender, RoutedEventArgs e)
    {
        // The check runs on the untrimmed text, but whitespace-only still counts as blank. The
        // name may be left empty.
        if (string.IsNullOrWhiteSpace(IpBox.Text))
        {
            // IPは必須 — 未入力なら入力枠を危険色に
            IpBox.Focus();
            HighlightError(IpFrame);
            return;
        }
        DialogResult = true;
    }

    private void CancelBtn_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter goes through the same validation as the OK button, so a blank IP still keeps the
        // window open.
        if (e.Key == Key.Enter) { OkBtn_Click(sender, new RoutedEventArgs()); e.Handled = true; }
        if (e.Key == Key.Escape) { DialogResult = false; e.Handled = true; }
    }

    // ───── 入力枠:フォーカスで金枠、外れたら通常色へ戻す ─────

    private void NameBox_GotFocus(object sender, RoutedEventArgs e) => SetFrame(NameFrame, "PrimaryBrush");
    private void NameBox_LostFocus(object sender, RoutedEventArgs e) => SetFrame(NameFrame, "LineBrush");
    private void IpBox_GotFocus(object sender, RoutedEventArgs e) => SetFrame(IpFrame, "PrimaryBrush");
    private void IpBox_LostFocus(object sender, RoutedEventArgs e) => SetFrame(IpFrame, "LineBrush");

    private void SetFrame(Border frame, string key)
    {
        // If the key is missing or is not a Brush, the border keeps its current brush.
        if (TryFindResource(key) is Brush brush) frame.BorderBrush = brush;
    }

    /// <summary>入力エラー表示 — 枠を危険色に。</summary>
    private static void HighlightError(Border frame)
    {
        // The red brush is set after IpBox.Focus(), so it overrides the focus brush. The next
        // GotFocus or LostFocus on IpBox replaces it through SetFrame.
        frame.BorderBrush = new SolidColorBrush(Color.FromRgb(239, 68, 68));
    }
}
