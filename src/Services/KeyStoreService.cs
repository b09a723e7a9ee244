using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 복호화 키 보관소. 키 자체는 메모리에만 두고, 디스크(AppData\Tellator\keycheck.json)에는
/// 계정별 검증값(HMAC)만 남겨 잠금 해제 때 입력한 비밀번호/PIN이 맞는지 확인한다.
/// </summary>
public class KeyStoreService
{
    public static KeyStoreService Shared { get; } = new();

    private byte[]? _key;

    private static string CheckFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "keycheck.json");

    public byte[]? GetKey() => _key;

    public void StoreKey(byte[] key, string userId)
    {
        _key = key;
        var checks = LoadChecks();
        checks[userId] = Check(key, userId);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CheckFile)!);
            File.WriteAllText(CheckFile, JsonSerializer.Serialize(checks));
        }
        catch { /* 검증값 저장 실패는 다음 잠금 해제 때 검증을 건너뛰게 할 뿐 */ }
    }

    /// <summary>저장된 검증값과 비교. 이 PC에 검증값이 아직 없으면 확인할 수 없으므로 통과시킨다.</summary>
    public bool VerifyKey(byte[] key, string userId)
        => !LoadChecks().TryGetValue(userId, out var stored) || stored == Check(key, userId);

    /// <summary>메모리의 키만 지운다(잠금·로그아웃). 검증값은 다음 잠금 해제를 위해 남긴다.</summary>
    public void ClearKey() => _key = null;

    private static string Check(byte[] key, string userId)
        => Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("keycheck:" + userId)));

    private static Dictionary<string, string> LoadChecks()
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CheckFile)) ?? new(); }
        catch { return new(); }
    }
}
