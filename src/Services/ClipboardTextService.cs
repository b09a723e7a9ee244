using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CBClipboard = System.Windows.Clipboard;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 다른 프로세스가 클립보드를 쥐고 있으면 SetText 가 COMException 으로 실패한다(흔함).
/// 단발 시도 대신 짧게 재시도해 잠금이 풀리는 틈을 노린다.
/// 호출은 항상 WPF UI 스레드.
/// </summary>
public static class ClipboardTextService
{
    public static string NormalizeForClipboard(string? text)
    {
        // Null or empty input becomes empty. TrySetText then returns false before
        // LastFailureWasBusy is reset.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // 널 문자는 클립보드 문자열을 중간에서 끊으므로 제거
        return text.Replace("\0", "");
    }

    /// <summary>
    /// 클립보드 잠금 때문에 SetText 가 실패했는지 (재시도 소진). 다른 실패는 false.
    /// </summary>
    public static bool LastFailureWasBusy { get; private set; }

    /// <summary>LastFailureWasBusy 기준으로 사용자에게 보여 줄 실패 메시지.</summary>
    public static string FailureMessage =>
        LastFailureWasBusy ? "클립보드 사용 중 — 잠시 후 다시 시도" : "복사에 실패했습니다";

    /// <summary>짧게 재시도하며 클립보드에 텍스트를 넣는다. 성공하면 히스토리에도 기록한다.</summary>
    public static bool TrySetText(string text)
    {
        var normalized = NormalizeForClipboard(text);
        if (string.IsNullOrEmpty(normalized))
            return false;

        LastFailureWasBusy = false;
        // Up to 12 attempts with 11 sleeps of 40 ms block the UI thread for about 440 ms at most.
        const int maxAttempts = 12;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            // 짧게 열어 보고 곧바로 닫아 잠금 여부만 확인한 뒤,
            // 단발 SetDataObject 로 넣고 실패하면 직접 재시도한다.
            if (IsClipboardOpenable())
            {
                try
                {
                    CBClipboard.SetDataObject(normalized, copy: true);
                    // The copy is recorded before the history is updated, so IsRecentAppCopy can
                    // tell the app's own copy from an outside clipboard change.
                    RememberAppCopy(normalized);
                    ClipboardHistoryService.Add(normalized);
                    return true;
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    // 이 열림 순간에 다른 프로세스가 잡았을 수 있음(TOCTOU) → 마지막까지 재시도
                }
                catch
                {
                    // Any other exception ends the attempt at once, with LastFailureWasBusy left
                    // false.
                    return false;
                }
            }

            if (attempt < maxAttempts - 1)
                System.Threading.Thread.Sleep(40);
        }

        // This is reached only when every attempt was blocked by the lock or an ExternalException.
        LastFailureWasBusy = true;
        return false;
    }

    /// <summary>클립보드 소유권을 잠깐 잡아 본다. 불가능한 이유는 거의 "다른 프로세스가 잡고 있음".</summary>
    private static bool IsClipboardOpenable()
    {
        // The clipboard is opened with no owner and closed immediately, so SetDataObject can open
        // it again itself.
        if (OpenClipboard(IntPtr.Zero))
        {
            CloseClipboard();
            return true;
        }
        return false;
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr hWndNewOwner);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    private static readonly object Sync = new();
    private static string? _lastAppCopyText;
    private static DateTime _lastAppCopyAtUtc;

    /// <summary>
    /// 앱이 방금 TrySetText 로 넣은 문자열과 같은지(정규화 후 비교).
    /// </summary>
    public static bool IsRecentAppCopy(string? text, int windowMs = 1500)
    {
        var normalized = NormalizeForClipboard(text);
        if (string.IsNullOrEmpty(normalized))
            return false;

        // The lock keeps the text and the time read as a matching pair.
        lock (Sync)
        {
            if (!string.Equals(_lastAppCopyText, normalized, StringComparison.Ordinal))
                return false;
            // UTC keeps the window unaffected by local clock changes. The default window is 1500
            // ms.
            return (DateTime.UtcNow - _lastAppCopyAtUtc).TotalMilliseconds <= windowMs;
        }
    }

    /// <summary>
    /// 선택 영역을 클립보드에 넣고 선택을 지운다. 복사 확인 뒤에만 지우고,
    /// 선택이 비었거나 복사에 실패하면 false.
    /// </summary>
    public static bool TryCutSelection(RichTextBox? box)
    {
        if (box?.Selection == null || box.Selection.IsEmpty)
            return false;

        var text = new TextRange(box.Selection.Start, box.Selection.End).Text;
        if (!TrySetText(text))
            return false;

        // The selection is cleared only after the copy has succeeded.
        box.Selection.Text = string.Empty;
        return true;
    }

    private static void RememberAppCopy(string normalized)
    {
        lock (Sync)
        {
            _lastAppCopyText = normalized;
            _lastAppCopyAtUtc = DateTime.UtcNow;
        }
    }
}
