/*
 * Gates the app behind either a four-digit PIN or a password and hands the entered value to the
 * view model's unlock commands. When the view model reports a PIN, four one-character boxes are
 * shown. Each accepted digit is kept in _pinDigits while its box only shows "*". Filling the
 * fourth box submits the PIN. The view model's PinError event resets every box. Without a PIN,
 * only the password panel is shown and the link back to PIN entry is hidden.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class UnlockWindow : Window
{
    private readonly UnlockViewModel _vm;
    /// <summary>
    /// Real digits for the four boxes by position, with '\0' marking an empty slot, because the
    /// boxes themselves only ever hold "*".
    /// </summary>
    private readonly char[] _pinDigits = new char[4];
    private TextBox[] _pinBoxes;
    /// <summary>
    /// Set while this code writes Text itself, so the resulting TextChanged events are ignored and
    /// don't feed the mask back in as input.
    /// </summary>
    private bool _pinChanging;

    public UnlockWindow(UnlockViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        _pinBoxes = [Pin1, Pin2, Pin3, Pin4];

        // PIN 에러 시 핀 박스 초기화
        vm.PinError += () =>
        {
            Array.Clear(_pinDigits);
            foreach (var box in _pinBoxes) box.Text = "";
            Pin1.Focus();
        };

        if (vm.HasPin)
        {
            PinPanel.Visibility = Visibility.Visible;
            PasswordPanel.Visibility = Visibility.Collapsed;
            Loaded += (_, _) => Pin1.Focus();
        }
        else
        {
            PinPanel.Visibility = Visibility.Collapsed;
            PasswordPanel.Visibility = Visibility.Visible;
            SwitchToPinLink.Visibility = Visibility.Collapsed;
            Loaded += (_, _) => PwdBox.Focus();
        }
    }

    // --- PIN 박스 입력 ---

    private void PinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_pinChanging || sender is not TextBox box) return;
        // The box's position 0–3 in _pinBoxes doubles as the index into _pinDigits.
        int idx = Array.IndexOf(_pinBoxes, box);

        // 새 문자(뒤에 추가된 것)만 추출
        var typed = box.Text.Replace("*", "");

        // Stripping the mask leaves nothing when the box was cleared, including the programmatic
        // clears done on error, on switching panels or by Backspace.
        if (typed.Length == 0)
        {
            // 백스페이스로 비움 → 삭제 처리
            _pinDigits[idx] = '\0';
            return;
        }

        // 가장 마지막 문자만 사용 (기존 마스킹 문자 제거)
        char newChar = typed[^1];

        // A non-digit puts back the box's previous state: "*" if its slot held a digit, otherwise
        // empty.
        if (!char.IsDigit(newChar))
        {
            // 숫자가 아니면 원복
            _pinChanging = true;
            box.Text = _pinDigits[idx] == '\0' ? "" : "*";
            // The caret goes to the end so the next keystroke lands after the "*", and typed[^1]
            // then picks up that new character.
            box.CaretIndex = box.Text.Length;
            _pinChanging = false;
            return;
        }

        _pinDigits[idx] = newChar;

        // 입력된 숫자를 숨기고 * 만 표시
        _pinChanging = true;
        box.Text = "*";
        box.CaretIndex = 1;
        _pinChanging = false;

        // 다음 자리로 포커스 이동
        if (idx < 3)
        {
            _pinBoxes[idx + 1].Focus();
        }
        else
        {
            // The fourth box submits straight away, even if an earlier slot is still empty;
            // SubmitPin filters that case out.
            SubmitPin();
        }
    }

    private void PinBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        int idx = Array.IndexOf(_pinBoxes, box);

        // Backspace is handled here rather than by the TextBox: it clears this box and also the
        // one before it, then moves focus back. Setting e.Handled stops the TextBox's own
        // deletion.
        if (e.Key == Key.Back)
        {
            // 현재 칸 비우기
            _pinDigits[idx] = '\0';
            box.Text = "";

            // 이전 칸으로 포커스 이동 + 값 비움
            if (idx > 0)
            {
                _pinDigits[idx - 1] = '\0';
                _pinBoxes[idx - 1].Text = "";
                _pinBoxes[idx - 1].Focus();
            }
            e.Handled = true;
        }
    }

    private void SubmitPin()
    {
        // The string is always four characters, so the Length check alone can't catch gaps. For
        // digits 1, 2, empty, 4 the string is "12\04", and the '\0' fails IsDigit, so nothing is
        // sent.
        string pin = new(_pinDigits);
        if (pin.Length == 4 && pin.All(char.IsDigit) && !_vm.IsLoading)
            _vm.UnlockWithPinCommand.Execute(pin);
    }

    // --- 비밀번호 전환 ---

    private void SwitchToPassword_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _vm.ErrorMessage = "";
        PinPanel.Visibility = Visibility.Collapsed;
        PasswordPanel.Visibility = Visibility.Visible;
        // The link back to PIN entry appears only when a PIN exists.
        SwitchToPinLink.Visibility = _vm.HasPin ? Visibility.Visible : Visibility.Collapsed;
        PwdBox.Focus();
    }

    private void SwitchToPin_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _vm.ErrorMessage = "";
        PasswordPanel.Visibility = Visibility.Collapsed;
        PinPanel.Visibility = Visibility.Visible;
        // Returning to PIN entry always starts from four empty boxes.
        Array.Clear(_pinDigits);
        foreach (var box in _pinBoxes) box.Text = "";
        Pin1.Focus();
    }

    // --- 비밀번호 입력 ---

    private void PwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.Password = PwdBox.Password;
    }

    private void PwdBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
            _vm.UnlockCommand.Execute(null);
    }

    // --- 창 드래그 / 닫기 ---

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing this window ends the whole application, not just the window.
        Application.Current.Shutdown();
    }

    private void ContentBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Presses that start on an input control or button are left to that control; anywhere else
        // on the border drags the window.
        if (IsInteractiveElement(e.OriginalSource as DependencyObject))
            return;

        DragMove();
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element, so a click on an inner part of a control,
    /// such as its text, still counts as that control.
    /// </summary>
    private static bool IsInteractiveElement(DependencyObject element)
    {
        while (element != null)
        {
            if (element is Button || element is TextBox || element is PasswordBox || element is CheckBox || element is RadioButton)
                return true;

            element = VisualTreeHelper.GetParent(element);
        }

        return false;
    }
}
