/*
 * Unlocks the user's key with either a password or a PIN. Both paths derive a key from the secret
 * and the user id and check it with KeyStoreService; the PIN path uses that derived key to decrypt
 * the stored PIN key and checks the result instead. On success the key is stored and raised
 * through UnlockSuccess. PIN failures are counted in SettingsService, and from the fifth onward
 * each one sets a 60-second lock.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalkRemind_WPF.Services;

namespace TalkRemind_WPF.ViewModels;

public partial class UnlockViewModel : ObservableObject
{
    private readonly SupabaseService _supabase;
    private readonly KeyStoreService _keyStore;

    public bool HasPin => _supabase.HasPin();

    [ObservableProperty] private string _password = "";
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string _errorMessage = "";

    /// <summary>이 횟수만큼 연속으로 틀리면(이후로도 틀릴 때마다) PinCooldown 동안 PIN 입력을 막는다.</summary>
    private const int MaxPinFails = 5;
    private static readonly TimeSpan PinCooldown = TimeSpan.FromSeconds(60);

    public event Action<byte[]>? UnlockSuccess;
    public event Action? PinError; // PIN 해제 실패 시 알림

    public UnlockViewModel(SupabaseService supabase, KeyStoreService keyStore)
    {
        _supabase = supabase;
        _keyStore = keyStore;
    }

    [RelayCommand]
    private async Task UnlockWithPin(string pin)
    {
        // 연속 실패 후 쿨다운 중에는 시도 자체를 받지 않는다(실패 횟수도 늘지 않음).
        var wait = SettingsService.LoadPinLockUntil() - DateTime.UtcNow;
        // For example, 12.3 s left shows 13 seconds through Math.Ceiling; a lock time that is not
        // in the future lets the attempt go ahead.
        if (wait > TimeSpan.Zero)
        {
            ErrorMessage = $"PIN을 여러 번 틀렸습니다. {Math.Ceiling(wait.TotalSeconds)}초 후 다시 시도해주세요.";
            PinError?.Invoke();
            return;
        }
        ErrorMessage = "";
        IsLoading = true;
        try
        {
            // A missing session or PIN key throws into the catch, so it counts as a failed PIN
            // attempt with the same message.
            var userId = _supabase.UserId ?? throw new Exception("세션이 없습니다.");
            var encryptedPinKey = _supabase.GetPinKey() ?? throw new Exception("PIN이 설정되지 않았습니다.");

            // 키 유도는 UI 스레드 차단 방지를 위해 백그라운드로
            var pinKeyBase64 = CryptoService.Decrypt(
                await Task.Run(() => CryptoService.DeriveKey(pin, userId)), encryptedPinKey);
            // Any exception from deriving, decrypting or Base64 decoding also lands in the catch.
            var pinKey = Convert.FromBase64String(pinKeyBase64);

            if (!_keyStore.VerifyKey(pinKey, userId))
                throw new Exception("PIN이 올바르지 않습니다.");

            SettingsService.ResetPinLockout(); // PIN 성공 시 카운터/쿨다운 리셋
            _keyStore.StoreKey(pinKey, userId);
            UnlockSuccess?.Invoke(pinKey);
        }
        catch
        {
            ErrorMessage = "PIN이 올바르지 않습니다.";
            // The count is reset only on success, so after the fifth failure every further failure
            // sets a new lock.
            var fails = SettingsService.LoadPinFailCount() + 1;
            SettingsService.SavePinFailCount(fails);
            if (fails >= MaxPinFails) SettingsService.SavePinLockUntil(DateTime.UtcNow.Add(PinCooldown));
            PinError?.Invoke();
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Unlock()
    {
        ErrorMessage = "";
        IsLoading = true;
        try
        {
            var userId = _supabase.UserId ?? throw new Exception("세션이 없습니다. 다시 로그인해주세요.");
            // Unlike the PIN path, derivation runs on the calling thread and failures are not
            // counted.
            var key = CryptoService.DeriveKey(Password, userId);
            if (!_keyStore.VerifyKey(key, userId))
                throw new Exception("비밀번호가 올바르지 않습니다.");
            _keyStore.StoreKey(key, userId);
            UnlockSuccess?.Invoke(key);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }
}
