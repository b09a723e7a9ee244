/*
 * Checks memo key handling: CryptoService derives a key from a password and a user id, and
 * encryption round-trips with that key. KeyStoreService's lock clears the key but not the
 * verification. Then AuthViewModel signs in and hands over and stores the derived key.
 * UnlockViewModel decrypts the server-held key with a PIN, and SettingsService keeps the failure
 * count and cool-down. SettingsService state persists, so PIN tests reset it first.
 */
using System.Security.Cryptography;
using TalkRemind_WPF.Services;
using TalkRemind_WPF.ViewModels;
using Xunit;

namespace Program.Tests;

/// <summary>Keys and memo encryption (CryptoService, KeyStoreService) as sign-in, memos and PIN unlock use them.</summary>
public class StartTests
{
    [Fact]
    public void Memo_encrypted_with_derived_key_decrypts_back()
    {
        var userId = Guid.NewGuid().ToString();
        var key = CryptoService.DeriveKey("password123", userId);

        var cipher = CryptoService.Encrypt(key, "할 일: 보고서 제출 ✅");

        Assert.DoesNotContain("보고서", cipher);
        // A second derivation from the same password and user id yields a key that decrypts the
        // text, so derivation is deterministic.
        Assert.Equal("할 일: 보고서 제출 ✅", CryptoService.Decrypt(CryptoService.DeriveKey("password123", userId), cipher));
    }

    [Fact]
    public void Memo_does_not_decrypt_with_wrong_password_or_other_user()
    {
        var userId = Guid.NewGuid().ToString();
        var cipher = CryptoService.Encrypt(CryptoService.DeriveKey("password123", userId), "비밀 메모");

        Assert.ThrowsAny<CryptographicException>(() => CryptoService.Decrypt(CryptoService.DeriveKey("password124", userId), cipher));
        // The same password with a different user id yields a key that fails too, so the user id
        // takes part in derivation.
        Assert.ThrowsAny<CryptographicException>(() => CryptoService.Decrypt(CryptoService.DeriveKey("password123", Guid.NewGuid().ToString()), cipher));
    }

    /// <summary>Locking drops the in-memory key only; the unlock check must still tell right from wrong.</summary>
    [Fact]
    public void Lock_clears_the_key_and_unlock_still_rejects_a_wrong_password()
    {
        var userId = Guid.NewGuid().ToString();
        var store = new KeyStoreService();
        store.StoreKey(CryptoService.DeriveKey("password123", userId), userId);

        store.ClearKey();

        // After ClearKey the key is gone, but VerifyKey can still check candidates, so whatever it
        // checks against outlives the cleared key.
        Assert.Null(store.GetKey());
        Assert.False(store.VerifyKey(CryptoService.DeriveKey("wrong-password", userId), userId));
        Assert.True(store.VerifyKey(CryptoService.DeriveKey("password123", userId), userId));
    }
}

/// <summary>Sign-in (AuthViewModel.DoLogin) and PIN unlock (UnlockViewModel) against the stand-in backend.</summary>
[Collection("Backend")]
public class StartLoginTests(BackendFixture fx)
{
    private async Task<SupabaseService> SignedOutAsync()
    {
        // The service is initialized against the fixture but holds no session.
        var s = new SupabaseService();
        await s.InitializeAsync(fx.Url, fx.AnonKey);
        return s;
    }

    [Fact]
    public async Task Login_loads_profile_derives_and_stores_the_memo_key()
    {
        var name = "l" + Guid.NewGuid().ToString("N")[..10];
        // The user is created and signed out at once, so the only session afterwards is the one
        // the view model makes.
        await (await fx.NewUserAsync(name)).LogoutAsync();
        var s = await SignedOutAsync();
        var store = new KeyStoreService();
        var vm = new AuthViewModel(s, store) { Username = name, Password = BackendFixture.Password };
        (string id, byte[] key)? success = null;
        vm.AuthSuccess += (id, key) => success = (id, key);

        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal("", vm.ErrorMessage);
        Assert.True(s.IsLoggedIn);
        Assert.Equal(s.UserId, success?.id);
        Assert.Equal(CryptoService.DeriveKey(BackendFixture.Password, s.UserId), success?.key);
        Assert.Equal(success?.key, store.GetKey());
        Assert.Equal(BackendFixture.InviteCode, s.GetInviteCode());
        // A successful login also clears the password field.
        Assert.Equal("", vm.Password);
    }

    [Fact]
    public async Task Login_refused_by_the_backend_leaves_the_user_signed_out()
    {
        var name = "r" + Guid.NewGuid().ToString("N")[..10];
        await (await fx.NewUserAsync(name)).LogoutAsync();
        var s = await SignedOutAsync();
        var store = new KeyStoreService();
        var vm = new AuthViewModel(s, store) { Username = name, Password = "not-the-password" };
        var raised = false;
        vm.AuthSuccess += (_, _) => raised = true;

        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal("아이디 또는 비밀번호가 올바르지 않습니다.", vm.ErrorMessage);
        Assert.False(raised);
        Assert.False(s.IsLoggedIn);
        Assert.Null(store.GetKey());
        // IsLoading is back to false after a refusal, so the form is usable again.
        Assert.False(vm.IsLoading);
    }

    /// <summary>The memo key is kept on the server encrypted under a PIN-derived key (profiles.pin_key).</summary>
    private static async Task<(KeyStoreService store, byte[] key)> WithPinAsync(SupabaseService s, string pin)
    {
        var key = CryptoService.DeriveKey(BackendFixture.Password, s.UserId);
        var store = new KeyStoreService();
        store.StoreKey(key, s.UserId);
        // The memo key is turned into Base64 text and encrypted under the key derived from the PIN
        // and user id, and that text is what the server stores.
        await s.SavePinKeyAsync(CryptoService.Encrypt(CryptoService.DeriveKey(pin, s.UserId), Convert.ToBase64String(key)));
        store.ClearKey();   // locked
        return (store, key);
    }

    [Fact]
    public async Task Pin_unlock_reads_back_the_stored_key()
    {
        var s = await fx.NewUserAsync();
        var (store, key) = await WithPinAsync(s, "2468");
        // The PIN failure count and lock time persist across tests, so they start from zero here.
        SettingsService.ResetPinLockout();
        var vm = new UnlockViewModel(s, store);
        byte[]? unlocked = null;
        vm.UnlockSuccess += k => unlocked = k;

        await vm.UnlockWithPinCommand.ExecuteAsync("2468");

        Assert.Equal(key, unlocked);
        Assert.Equal(key, store.GetKey());
        Assert.Equal("", vm.ErrorMessage);
    }

    [Fact]
    public async Task Wrong_pins_are_counted_and_then_lock_pin_entry_for_a_while()
    {
        var s = await fx.NewUserAsync();
        var (store, key) = await WithPinAsync(s, "1357");
        SettingsService.ResetPinLockout();
        var vm = new UnlockViewModel(s, store);
        var unlocks = 0;
        vm.UnlockSuccess += _ => unlocks++;

        for (var i = 1; i <= 4; i++)
        {
            await vm.UnlockWithPinCommand.ExecuteAsync("0000");
            Assert.Equal(i, SettingsService.LoadPinFailCount());
            Assert.Equal("PIN이 올바르지 않습니다.", vm.ErrorMessage);
        }
        // Four wrong PINs are counted but set no lock yet.
        Assert.True(SettingsService.LoadPinLockUntil() <= DateTime.UtcNow);
        await vm.UnlockWithPinCommand.ExecuteAsync("0000");          // fifth failure starts the cool-down
        Assert.True(SettingsService.LoadPinLockUntil() > DateTime.UtcNow);

        await vm.UnlockWithPinCommand.ExecuteAsync("1357");          // even the right PIN waits
        Assert.Equal(0, unlocks);
        Assert.Null(store.GetKey());
        // The right PIN during cool-down is refused without being counted, so the count stays at
        // 5.
        Assert.Equal(5, SettingsService.LoadPinFailCount());
        Assert.Contains("초 후", vm.ErrorMessage);

        // Moving the lock time one second into the past ends the cool-down without waiting.
        SettingsService.SavePinLockUntil(DateTime.UtcNow.AddSeconds(-1)); // cool-down over
        await vm.UnlockWithPinCommand.ExecuteAsync("1357");
        Assert.Equal(1, unlocks);
        Assert.Equal(key, store.GetKey());
        // A successful unlock resets the failure count to 0.
        Assert.Equal(0, SettingsService.LoadPinFailCount());
    }
}
