namespace TalkRemind_WPF.Services;

/// <summary>
/// Test double for the sign-in and PIN-lockout settings of src/Services/SettingsService.cs (which touches WPF and the
/// Windows registry and cannot be linked here): kept in memory, the members AuthViewModel and UnlockViewModel call.
/// </summary>
public static partial class SettingsService
{
    private static (bool remember, string email) _email = (false, "");
    private static bool _autoLogin;
    private static (string email, string password)? _autoLoginCredentials;
    private static int _pinFailCount;
    private static DateTime _pinLockUntil = DateTime.MinValue;

    public static (bool remember, string email) LoadEmail() => _email;
    public static void SaveEmail(bool remember, string email) => _email = (remember, remember ? email : "");
    public static bool LoadAutoLogin() => _autoLogin;
    public static void SaveAutoLogin(bool autoLogin) => _autoLogin = autoLogin;
    public static void SaveAutoLoginCredentials(string email, string password) => _autoLoginCredentials = (email, password);
    public static (string email, string password)? LoadAutoLoginCredentials() => _autoLoginCredentials;
    public static void ClearAutoLoginCredentials() => _autoLoginCredentials = null;

    public static int LoadPinFailCount() => _pinFailCount;
    public static void SavePinFailCount(int count) => _pinFailCount = count;
    public static DateTime LoadPinLockUntil() => _pinLockUntil;
    public static void SavePinLockUntil(DateTime until) => _pinLockUntil = until;
    public static void ResetPinLockout() => (_pinFailCount, _pinLockUntil) = (0, DateTime.MinValue);
}
