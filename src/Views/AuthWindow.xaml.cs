/*
 * Code-behind for a login/signup window bound to an AuthViewModel. It copies password input into
 * the view model by hand and keeps a PasswordBox and a plain TextBox mirrored for the
 * show-password toggle. When IsSignup changes, it swaps labels, resizes the window and resets the
 * password fields. The _syncing flag wraps every programmatic write, so the other control's change
 * handler returns early instead of writing back.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalkRemind_WPF.ViewModels;

namespace TalkRemind_WPF.Views;

public partial class AuthWindow : Window
{
    private readonly AuthViewModel _vm;
    private bool _showingPassword;
    /// <summary>
    /// True only while code writes to a password control; the change handlers check it to avoid
    /// bouncing updates between PasswordBox and PasswordTextBox.
    /// </summary>
    private bool _syncing;

    public AuthWindow(AuthViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        // 회원가입 모드 전환 시 라벨 변경
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AuthViewModel.IsSignup))
            {
                UpdateLabels();
                ClearPasswordFields();
                // 로그인 화면으로 돌아왔을 때(닉네임이 채워진 상태) 비밀번호 칸으로 포커스
                if (!_vm.IsSignup && !string.IsNullOrEmpty(_vm.Username))
                    Dispatcher.BeginInvoke(() => PasswordBox.Focus());
            }
        };
        UpdateLabels();

        Loaded += (_, _) =>
        {
            // 닉네임이 채워진 채로 열리면 닉네임은 건너뛰고 비밀번호로
            if (!string.IsNullOrEmpty(_vm.Username)) PasswordBox.Focus();
            else EmailBox.Focus();
        };
    }

    private void UpdateLabels()
    {
        SubtitleGrid.Visibility = _vm.IsSignup ? Visibility.Visible : Visibility.Collapsed;
        SubtitleText.Text = _vm.IsSignup ? "계정을 만들고 시작하세요" : "";
        BtnText.Text      = _vm.IsSignup ? "회원가입" : "로그인";
        ToggleLabel.Text  = _vm.IsSignup ? "로그인하기" : "계정 만들기";
        // Growing from 570 to 860 gives deltaH 290, so Top moves up by 145 and the window grows
        // evenly above and below. The ActualHeight check skips the shift on the constructor call,
        // before layout has set a height.
        var targetHeight = _vm.IsSignup ? 860.0 : 570.0;
        var deltaH = targetHeight - ActualHeight;
        if (deltaH != 0 && ActualHeight > 0)
            Top -= deltaH / 2;
        Height = targetHeight;
    }
    
    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _vm.Password = PasswordBox.Password;
        // The text box is only mirrored while it is shown; otherwise ToggleShowPassword_Click
        // copies the value when it is revealed.
        if (_showingPassword)
        {
            _syncing = true;
            PasswordTextBox.Text = PasswordBox.Password;
            _syncing = false;
        }
    }

    private void PasswordTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncing) return;
        _vm.Password = PasswordTextBox.Text;
        _syncing = true;
        // Edits in the visible text box always go back to PasswordBox, so hiding the text again
        // shows the same value.
        PasswordBox.Password = PasswordTextBox.Text;
        _syncing = false;
    }

    private void ConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _vm.ConfirmPassword = ConfirmBox.Password;

    private void ToggleShowPassword_Click(object sender, RoutedEventArgs e)
    {
        _showingPassword = !_showingPassword;
        if (_showingPassword)
        {
            _syncing = true;
            PasswordTextBox.Text = PasswordBox.Password;
            _syncing = false;
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;
            EyeIcon.Data = (Geometry)FindResource("IconEyeOff");
            PasswordTextBox.Focus();
            // Puts the caret at the end instead of the start after revealing.
            PasswordTextBox.CaretIndex = PasswordTextBox.Text.Length;
        }
        else
        {
            _syncing = true;
            PasswordBox.Password = PasswordTextBox.Text;
            _syncing = false;
            PasswordBox.Visibility = Visibility.Visible;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            EyeIcon.Data = (Geometry)FindResource("IconEye");
            PasswordBox.Focus();
        }
    }

    /// <summary>비밀번호 칸에서 Enter → 제출</summary>
    private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        // The CanExecute check stops Enter from submitting while the command is disabled.
        if (e.Key == Key.Enter && _vm.SubmitCommand.CanExecute(null))
        {
            _vm.SubmitCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ClearPasswordFields()
    {
        // With _syncing set, the PasswordBox and TextBox handlers ignore these clears.
        // ConfirmBox's handler does not check the flag.
        _syncing = true;
        PasswordBox.Clear();
        ConfirmBox.Clear();
        PasswordTextBox.Text = "";
        _syncing = false;
        // 모드 전환 시 보기 상태도 숨김으로 리셋
        if (_showingPassword)
        {
            _showingPassword = false;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            EyeIcon.Data = (Geometry)FindResource("IconEye");
        }
    }

    private void Header_DragMove(object sender, MouseButtonEventArgs e)
        => WindowDrag.StartFromHeader(sender as FrameworkElement, e);

    private void MinBtn_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState.Minimized;

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
        => Close();

}
