/*
 * A shared confirmation and alert window plus the static entry points that open it. The dialog
 * constructor sets the title, message and button captions, and shows the secondary button only
 * when it has text. It can also hide Cancel, paint the primary button and icon with the danger
 * brush, and require an exact typed phrase before the primary button enables. ConfirmDialog builds
 * a dialog for each use, chooses an owner window, shows it modally and returns the button picked.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TalkRemind_WPF.Views;

public enum ConfirmChoice { Primary, Secondary, Cancel }

/// <summary>앱 공통 확인/알림 창. 직접 쓰지 않고 ConfirmDialog의 정적 메서드로 연다.</summary>
public partial class ConfirmAppDialog : Window
{
    /// <summary>
    /// Defaults to Cancel, so closing the window without pressing a button reports Cancel.
    /// </summary>
    public ConfirmChoice Choice { get; private set; } = ConfirmChoice.Cancel;
    private readonly string? _typeToConfirm;

    internal ConfirmAppDialog(string title, string message, string? primaryText, string? secondaryText,
        string? cancelText, string? iconKey, bool danger, bool showCancel, string? typeToConfirm = null)
    {
        InitializeComponent();
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        if (!string.IsNullOrEmpty(primaryText)) PrimaryBtn.Content = primaryText;
        if (!string.IsNullOrEmpty(secondaryText))
        {
            SecondaryBtn.Content = secondaryText;
            SecondaryBtn.Visibility = Visibility.Visible;
        }
        if (!string.IsNullOrEmpty(cancelText)) CancelBtn.Content = cancelText;
        if (!showCancel) CancelBtn.Visibility = Visibility.Collapsed;
        if (danger) PrimaryBtn.SetResourceReference(BackgroundProperty, "DangerBrush");
        _typeToConfirm = typeToConfirm;
        // With a phrase to type, the primary button starts disabled, and TypeBox_TextChanged
        // enables it only on an exact match. The text box takes focus once the window loads.
        if (!string.IsNullOrEmpty(typeToConfirm))
        {
            // 되돌릴 수 없는 작업: 이름을 그대로 입력해야 확인 버튼이 켜진다.
            TypeHint.Text = $"계속하려면 '{typeToConfirm}'을(를) 입력하세요.";
            TypePanel.Visibility = Visibility.Visible;
            PrimaryBtn.IsEnabled = false;
            Loaded += (_, _) => TypeBox.Focus();
        }
        // The icon is shown only when iconKey names a resource that resolves to a Geometry, and
        // otherwise it stays hidden.
        if (!string.IsNullOrEmpty(iconKey) && TryFindResource(iconKey) is Geometry g)
        {
            IconPath.Data = g;
            IconPath.Visibility = Visibility.Visible;
            if (danger) IconPath.SetResourceReference(Shape.StrokeProperty, "DangerBrush");
        }
    }

    /// <summary>
    /// Setting DialogResult closes the modal window, which lets ShowDialog in Run return.
    /// </summary>
    private void PrimaryBtn_Click(object sender, RoutedEventArgs e) { Choice = ConfirmChoice.Primary; DialogResult = true; }
    private void SecondaryBtn_Click(object sender, RoutedEventArgs e) { Choice = ConfirmChoice.Secondary; DialogResult = true; }
    /// <summary>
    /// The typed text is trimmed but otherwise compared exactly and case-sensitively, so "Name "
    /// matches "Name" but "name" does not.
    /// </summary>
    private void TypeBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        => PrimaryBtn.IsEnabled = TypeBox.Text.Trim() == _typeToConfirm;
    private void CancelBtn_Click(object sender, RoutedEventArgs e) { Choice = ConfirmChoice.Cancel; DialogResult = false; }
    private void Header_DragMove(object sender, MouseButtonEventArgs e) => WindowDrag.StartFromHeader(sender as FrameworkElement, e);
}

/// <summary>확인(Show), 알림(Alert), 세 갈래 선택(ShowThreeWay) 창을 띄우는 정적 진입점.</summary>
public static class ConfirmDialog
{
    /// <summary>typeToConfirm을 주면 그 글자를 그대로 입력해야 확인할 수 있다. topmost는 항상 위 창들 위에 띄울 때.</summary>
    public static bool Show(string title, string message, string? confirmText = null, string? iconKey = null,
        bool danger = false, string? typeToConfirm = null, bool topmost = false, string? cancelText = null, Window? owner = null)
        => Run(new ConfirmAppDialog(title, message, confirmText, null, cancelText, iconKey, danger, true, typeToConfirm), owner, topmost)
           == ConfirmChoice.Primary;

    /// <summary>
    /// Alert shows a single button: Cancel is hidden and the primary caption falls back to a
    /// default.
    /// </summary>
    public static void Alert(string title, string message, string? confirmText = null, string? iconKey = null, Window? owner = null)
        => Run(new ConfirmAppDialog(title, message, confirmText ?? "확인", null, null, iconKey, false, false), owner, false);

    /// <summary>
    /// hideCancel is inverted into the constructor's showCancel flag. No owner is passed, so Run
    /// picks one.
    /// </summary>
    public static ConfirmChoice ShowThreeWay(string title, string message, string primaryText, string secondaryText,
        string? iconKey = null, bool danger = false, bool topmost = false, bool hideCancel = false)
        => Run(new ConfirmAppDialog(title, message, primaryText, secondaryText, null, iconKey, danger, !hideCancel), owner: null, topmost);

    private static ConfirmChoice Run(ConfirmAppDialog dlg, Window? owner, bool topmost)
    {
        // 지정한 owner가 우선, 없으면 활성 창 → 표시된 메인 창 순. 보이지 않는 창은 owner가 될 수 없다.
        var parent = owner
            ?? Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dlg && w.IsVisible)
            ?? (Application.Current?.MainWindow is { IsLoaded: true, IsVisible: true } main ? main : null);
        // The dialog never owns itself. Without a parent, it is centered on the screen instead of
        // over an owner.
        if (parent != null && parent != dlg) dlg.Owner = parent;
        else dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A topmost parent makes the dialog topmost too, so it isn't hidden behind its owner.
        dlg.Topmost = topmost || parent?.Topmost == true;
        // ShowDialog blocks until a button or the window's close ends the dialog, and Choice then
        // holds the outcome.
        dlg.ShowDialog();
        return dlg.Choice;
    }
}
