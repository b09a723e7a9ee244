using System;
using System.Security.Cryptography;
using System.Text;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 메모 암호화. 키는 비밀번호(또는 PIN)와 사용자 ID로 PBKDF2-SHA256 유도, 본문은 AES-256-GCM.
/// 암호문 형식: Base64(nonce 12바이트 | tag 16바이트 | 암호문).
/// </summary>
public static class CryptoService
{
    private const int Iterations = 100_000;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    /// <summary>사용자 ID를 솔트로 쓰므로 같은 비밀번호라도 계정마다 키가 다르다.</summary>
    public static byte[] DeriveKey(string secret, string userId)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes("TalkRemind:" + userId),
            Iterations, HashAlgorithmName.SHA256, 32);

    public static string Encrypt(byte[] key, string plain)
    {
        var data = Encoding.UTF8.GetBytes(plain);
        var buf = new byte[NonceSize + TagSize + data.Length];
        var nonce = buf.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, data, buf.AsSpan(NonceSize + TagSize), buf.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(buf);
    }

    /// <summary>키가 틀리거나 형식이 깨졌으면 예외(CryptographicException/FormatException)를 던진다.</summary>
    public static string Decrypt(byte[] key, string cipher)
    {
        var buf = Convert.FromBase64String(cipher);
        if (buf.Length < NonceSize + TagSize) throw new CryptographicException("암호문이 너무 짧습니다.");
        var plain = new byte[buf.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(buf.AsSpan(0, NonceSize), buf.AsSpan(NonceSize + TagSize), buf.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }
}
