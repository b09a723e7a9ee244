/*
 * Describes a saved shell command with its run options and builds a short preview of the command
 * text.
 */
using System.Linq;

namespace TalkRemind_WPF.Models;

public sealed class ShellShortcut
{
    public string Id { get; set; } = System.Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Command { get; set; } = "";
    public bool AutoExit { get; set; }
    public bool RunSilent { get; set; }

    /// <summary>관리자 권한으로 실행.</summary>
    public bool RunAsAdmin { get; set; }

    /// <summary>아이콘 프리셋 ID.</summary>
    public string IconPresetId { get; set; } = "";

    /// <summary>명령 요약 — 앞 2줄, 더 있으면 「…」.</summary>
    public string CommandPreview
    {
        get
        {
            var source = Command ?? string.Empty;
            // Normalizes CRLF to LF, then drops blank lines and trims each one; for "a\r\n\r\n b
            // \nc" this gives a, b, c, so the preview is a and b joined by a newline, followed by
            // "…".
            var lines = source.Replace("\r\n", "\n").Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (lines.Length == 0) return string.Empty;
            var summary = string.Join(System.Environment.NewLine, lines.Take(2));
            return lines.Length > 2 ? summary + "…" : summary;
        }
    }
}
