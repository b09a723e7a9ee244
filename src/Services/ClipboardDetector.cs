using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 복사된 텍스트가 JWT / Base64 / JSON / XML 중 하나인지 판별한다.
/// 오탐을 줄이기 위해 각 형식별로 "해당 형식답게 생겼는지" 구조를 실제로 검사한다
/// (예: JWT 는 조각 3개 + 각 조각이 base64url, Base64 는 길이·패딩 + 디코딩 결과가 글자인지).
/// </summary>
public static class ClipboardDetector
{
    /// <summary>감지 결과. Text 는 원본(트림된) 값이며 자동 변환하지 않는다.</summary>
    public record DetectionResult(string Type, string Text);

    // 이 길이를 넘는 텍스트는 검사하지 않는다
    private const int MaxTextLength = 50000;

    public static DetectionResult? Detect(string text)
    {
        // Trim throws on null, so callers must pass a string. The length limit applies after
        // trimming.
        text = text.Trim();
        if (string.IsNullOrEmpty(text) || text.Length > MaxTextLength) return null;

        // ── JWT : header.payload.signature ──
        // 점으로 나뉜 세 조각이 base64url 문자로만 돼 있고 첫 조각이 JSON 객체 헤더로 풀리면 JWT 로 본다.
        var parts = text.Split('.');
        // JWT is checked first. Three non-empty dot-separated pieces of allowed characters match
        // only when the first piece decodes to a JSON object header.
        if (parts.Length == 3 && parts.All(p => p.Length > 0 && IsBase64Url(p)) && IsJsonObjectSegment(parts[0]))
            return new DetectionResult("JWT", text);

        // ── JSON : { … } 또는 […] 이고 실제로 파싱돼야 함 ──
        if (text.Length > 1 && (text[0] == '{' || text[0] == '[') && TryParseJson(text))
            return new DetectionResult("JSON", text);

        // ── XML : < 로 시작하고 실제로 파싱돼야 함 ──
        if (text.Length > 1 && text[0] == '<' && TryParseXml(text))
            return new DetectionResult("XML", text);

        // ── Base64 : 문자만 맞는 걸로는 부족 → 길이·패딩 검사 + 디코딩 결과가 사람이 읽을 글자 ──
        if (IsBase64Like(text) && TryDecodeBase64(text, out var base64Decoded) && IsReadableText(base64Decoded))
            return new DetectionResult("Base64", text);

        return null;
    }

    // ── 형식별 진짜 검사 ──────────────────────

    // 한 JWT 조각(JOSE 헤더·페이로드·서명)은 base64url(+ 드물게 패딩 '=') 문자만으로 이뤄진다
    internal static bool IsBase64Url(string s)
    {
        foreach (char c in s)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits, unlike IsBase64Like.
            if (!char.IsLetterOrDigit(c) && c is not ('-' or '_' or '+' or '/' or '=')) return false;
        }
        return true;
    }

    // base64url 조각을 디코딩해 JSON 객체인지 확인한다 (JWT 헤더)
    private static bool IsJsonObjectSegment(string s)
    {
        var b64 = s.Replace('-', '+').Replace('_', '/').TrimEnd('=');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        return TryDecodeBase64(b64, out var json) && json.TrimStart().StartsWith('{') && TryParseJson(json);
    }

    private static bool TryParseJson(string text)
    {
        try
        {
            // The using disposes the pooled document as soon as parsing has succeeded.
            using var doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip, // 주석은 건너뛰고 JSON 으로 인정
                AllowTrailingCommas = true
            });
            return true;
        }
        catch { return false; }
    }

    private static bool TryParseXml(string text)
    {
        try
        {
            // XDocument.Parse needs exactly one root element, so "<a/><b/>" fails.
            XDocument.Parse(text);
            return true;
        }
        catch { return false; }
    }

    // 문자 구성만으로는 "한글 긴 문장" 같은 것도 Base64 가 될 수 있어 형식 검사를 강화한다:
    // 16자 이상 + 4의 배수 길이 + 알파벳 문자만 + '=' 패딩은 끝에서만 2문자 이내 (패딩 사이에 글자 불가)
    internal static bool IsBase64Like(string text)
    {
        // Lengths below 16 or not divisible by 4 are rejected, e.g. 15 or 18 characters.
        if (text.Length < 16 || text.Length % 4 != 0) return false;

        int pad = 0;
        while (pad < 2 && text[text.Length - 1 - pad] == '=') pad++;

        for (int i = 0; i < text.Length - pad; i++)
        {
            char c = text[i];
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('+' or '/')) return false;
        }
        return true;
    }

    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    internal static bool TryDecodeBase64(string text, out string decoded)
    {
        decoded = "";
        try
        {
            // Malformed Base64 throws FormatException here and leads to false.
            var bytes = Convert.FromBase64String(text);
            // 엄격한 UTF-8 디코딩 — 깨진 바이트는 U+FFFD 로 바꾸지 않고 실패 처리
            decoded = StrictUtf8.GetString(bytes);
            return true;
        }
        catch { return false; }
    }

    // 제어문자(줄바꿈·탭 제외)가 섞여 있으면 사람이 읽을 글이 아닌 바이너리로 본다
    internal static bool IsReadableText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (char c in text)
        {
            // Characters below U+0020 other than newline, carriage return and tab mark the text as
            // binary.
            if (c < ' ' && c is not ('\n' or '\r' or '\t')) return false;
        }
        return true;
    }
}
