/*
 * Runs the login and signup form behind a WPF view. Submit sends the work to DoSignup or DoLogin,
 * and FriendlyError turns any exception into the ErrorMessage text. Usernames without an @ become
 * synthetic addresses on a fixed local domain. Login retries once on a legacy domain after an
 * invalid-credentials failure. A successful login derives a key from the password and user id,
 * stores it, saves the email and auto-login settings, clears the password and raises AuthSuccess.
 * Signup checks an invite code, registers, then signs out and clears the key, so the user must
 * then log in.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels
{
    public partial class AuthViewModel : ObservableObject
    {
        /// <summary>
        /// Used for invite-code checks, signup, login, logout and profile loading.
        /// </summary>
        private readonly SupabaseService   _supabase;
        /// <summary>
        /// Receives the derived key after signup or login; signup clears it again right away.
        /// </summary>
        private readonly KeyStoreService   _keyStore;

        [ObservableProperty] private string _username       = "";
        [ObservableProperty] private string _password       = "";
        [ObservableProperty] private string _confirmPassword = "";
        [ObservableProperty] private string _inviteCode     = "";
        [ObservableProperty] private string _errorMessage   = "";
        [ObservableProperty] private string _infoMessage    = "";
        /// <summary>
        /// Chooses the branch Submit runs; ToggleMode flips it and signup sets it back to false.
        /// </summary>
        [ObservableProperty] private bool   _isSignup;
        /// <summary>
        /// True for the whole Submit call and reset in finally, even when it fails.
        /// </summary>
        [ObservableProperty] private bool   _isLoading;
        [ObservableProperty] private bool   _rememberEmail;
        [ObservableProperty] private bool   _autoLogin;

        // 오프라인 자동로그인 상태
        [ObservableProperty] private bool _isOffline;
        [ObservableProperty] private bool _isAutoLoginRetrying;

        private const string EmailDomain = "tellator.local";
        /// <summary>
        /// Tried only by DoLogin, for a name without @, after the first attempt reports invalid
        /// login credentials.
        /// </summary>
        private const string LegacyEmailDomain = "talkremind.local";

        /// <summary>
        /// Raised only by DoLogin, with the user id and the derived key; signup never raises it.
        /// </summary>
        public event Action<string, byte[]>? AuthSuccess;
        /// <summary>
        /// Only forwarded by the RetryAutoLogin command; this class does no retrying itself.
        /// </summary>
        public event Action? RetryAutoLoginRequested;

        [RelayCommand]
        private void RetryAutoLogin() => RetryAutoLoginRequested?.Invoke();

        public AuthViewModel(SupabaseService supabase, KeyStoreService keyStore)
        {
            _supabase = supabase;
            _keyStore = keyStore;

            // 저장된 이메일 불러오기 + AutoLogin 상태 반영
            (RememberEmail, Username) = SettingsService.LoadEmail();
            AutoLogin = SettingsService.LoadAutoLogin();
        }

        /// <summary>
        /// Input that contains @ is used trimmed but otherwise unchanged; other input is trimmed,
        /// lowercased, has spaces replaced by underscores and gets EmailDomain appended.
        /// </summary>
        private static string FakeEmail(string username) =>
            username.Trim().Contains('@')
                ? username.Trim()
                : username.Trim().ToLowerInvariant().Replace(" ", "_") + $"@{EmailDomain}";

        [RelayCommand]
        private async Task Submit()
        {
            // Clears both messages first so text from an earlier attempt doesn't stay on screen.
            ErrorMessage = "";
            InfoMessage  = "";
            IsLoading    = true;
            try
            {
                if (IsSignup) await DoSignup();
                else          await DoLogin();
            }
            catch (Exception ex)
            {
                // The validation exceptions in DoSignup and DoLogin carry Korean text, and
                // FriendlyError passes that text through as it is.
                ErrorMessage = FriendlyError(ex);
            }
            finally { IsLoading = false; }
        }

        private async Task DoSignup()
        {
            if (string.IsNullOrWhiteSpace(Username))
                throw new Exception("아이디를 입력해주세요.");
            // Counts the untrimmed password's UTF-16 characters.
            if (Password.Length < 8)
                throw new Exception("비밀번호는 8자 이상이어야 합니다.");
            if (Password != ConfirmPassword)
                throw new Exception("비밀번호가 일치하지 않습니다.");
            if (string.IsNullOrWhiteSpace(InviteCode))
                throw new Exception("가입 코드를 입력해주세요.");

            // Checked before SignupAsync, so a bad code creates no account.
            var validCode = await _supabase.ValidateInviteCodeAsync(InviteCode);
            if (!validCode) throw new Exception("가입 코드가 올바르지 않습니다.");

            var signedUpUsername = Username.Trim();
            var fakeEmail = FakeEmail(signedUpUsername);
            var session = await _supabase.SignupAsync(fakeEmail, Password);

            if (session?.User == null)
                throw new Exception("회원가입에 실패했습니다.");

            // Uses the same password and user-id derivation as DoLogin, so a later login yields
            // the same key.
            var key = CryptoService.DeriveKey(Password, session.User.Id!);
            _keyStore.StoreKey(key, session.User.Id!);

            try { await _supabase.SaveInviteCodeAsync(InviteCode); }
            catch { /* profiles 저장 실패가 가입 차단으로 이어지지 않도록 */ }

            // Saves the trimmed name, which is the form login also saves.
            SettingsService.SaveEmail(RememberEmail, signedUpUsername);
            // Signup turns auto-login off and removes any stored auto-login credentials.
            SettingsService.SaveAutoLogin(false);
            SettingsService.ClearAutoLoginCredentials();

            // Signs out and drops the key, so nothing from the signup session carries into the
            // app.
            await _supabase.LogoutAsync();
            _keyStore.ClearKey();

            // Resets the form into login mode with the new username filled in.
            Password = "";
            ConfirmPassword = "";
            Username = signedUpUsername;
            AutoLogin = false;
            IsSignup = false;
            ErrorMessage = "";
            InfoMessage = "회원가입이 완료되었습니다. 로그인해 주세요.";
        }

        private async Task DoLogin()
        {
            if (string.IsNullOrWhiteSpace(Username))
                throw new Exception("아이디를 입력해주세요.");
            if (string.IsNullOrEmpty(Password))
                throw new Exception("비밀번호를 입력해주세요.");

            var loginName = Username.Trim();
            Supabase.Gotrue.Session? session;
            try
            {
                // The when filter allows the legacy retry only for plain usernames; if the retry
                // fails too, its exception propagates like the first one.
                try { session = await _supabase.LoginAsync(FakeEmail(loginName), Password); }
                catch (Exception ex) when (!loginName.Contains('@')
                                           && ex.Message.Contains("invalid login credentials", StringComparison.OrdinalIgnoreCase))
                {
                    // 예전 도메인으로 가입한 계정
                    session = await _supabase.LoginAsync(
                        loginName.ToLowerInvariant().Replace(" ", "_") + $"@{LegacyEmailDomain}", Password);
                }
            }
            catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                // 오프라인: 자동 로그인 재시도 안내를 띄울 수 있게 표시
                IsOffline = true;
                // Rethrown so Submit still shows the network message through FriendlyError.
                throw;
            }
            // Reached only after a login call has returned, so the offline flag is cleared.
            IsOffline = false;

            if (session?.User == null)
                throw new Exception("로그인에 실패했습니다.");
            var userId = session.User.Id!;

            // PIN 키·관리자 여부 등 프로필을 읽고, 비밀번호에서 메모 키를 유도해 보관
            await _supabase.LoadProfileAsync();
            // Runs the derivation on the thread pool; Password is still set here because it is
            // cleared only after this await.
            var key = await Task.Run(() => CryptoService.DeriveKey(Password, userId));
            _keyStore.StoreKey(key, userId);

            SettingsService.SaveEmail(RememberEmail, loginName);
            SettingsService.SaveAutoLogin(AutoLogin);
            // Credentials are stored only when AutoLogin is checked; otherwise any earlier ones
            // are removed.
            if (AutoLogin) SettingsService.SaveAutoLoginCredentials(loginName, Password);
            else SettingsService.ClearAutoLoginCredentials();

            // Clears the password before AuthSuccess hands the user id and key onward.
            Password = "";
            AuthSuccess?.Invoke(userId, key);
        }

        [RelayCommand]
        private void ToggleMode()
        {
            IsSignup     = !IsSignup;
            ErrorMessage = "";
            InfoMessage  = "";
            // Clears only signup-only fields; Username and Password stay.
            ConfirmPassword = "";
            InviteCode      = "";
        }

        // ── GoTrue / HTTP 오류 메시지 친화화 ──
        // 화면 하단 ErrorMessage 표시용.
        private static string FriendlyError(Exception ex)
        {
            // Lowercases the message so the substring checks ignore case.
            var raw   = ex.Message ?? "";
            var lower = raw.ToLowerInvariant();

            // 잘못된 자격 증명 (로그인 화면의 핵심 케이스)
            if (lower.Contains("invalid login credentials")
                || lower.Contains("invalid email or password")
                || lower.Contains("invalid credentials")) return "아이디 또는 비밀번호가 올바르지 않습니다.";

            // The first matching rule wins, so "invalid email or password" gets the credentials
            // message before the invalid-email check runs.
            if (lower.Contains("email not confirmed"))
                return "이메일 인증이 완료되지 않았습니다. 메일함을 확인해주세요.";

            if (lower.Contains("user already registered")
                || lower.Contains("already been registered")
                || lower.Contains("duplicate"))
                return "이미 가입된 이메일입니다.";

            if (lower.Contains("password should be")
                || lower.Contains("password is too short")
                || lower.Contains("weak password"))
                return "비밀번호가 너무 짧거나 약합니다. 8자 이상으로 설정해주세요.";

            if (lower.Contains("invalid email") || lower.Contains("unable to validate email"))
                return "올바른 이메일 형식이 아닙니다.";

            if (lower.Contains("rate limit")
                || lower.Contains("for security purposes")
                || lower.Contains("too many requests"))
                return "요청이 너무 많습니다. 잠시 후 다시 시도해주세요.";

            // Also matches by exception type, which covers the network errors DoLogin rethrows.
            if (lower.Contains("network")
                || lower.Contains("timeout")
                || lower.Contains("unable to connect")
                || lower.Contains("name or service not known")
                || ex is System.Net.Http.HttpRequestException
                || ex is System.Threading.Tasks.TaskCanceledException)
                return "네트워크 연결을 확인해주세요.";

            // 이미 한국어로 다듬어진 메시지(예: 서버 측 사용자 정의 안내)는 그대로 통과
            if (raw.StartsWith("아") || raw.StartsWith("이") || raw.StartsWith("비")
                || raw.StartsWith("회") || raw.StartsWith("로") || raw.StartsWith("네")
                || raw.StartsWith("요") || raw.StartsWith("올") || raw.StartsWith("잠")
                || raw.StartsWith("가")) return raw;

            // Used when no rule matched and the message doesn't start with one of the listed
            // Korean first characters.
            return "로그인 중 문제가 발생했습니다. 다시 시도해주세요.";
        }
    }
}
