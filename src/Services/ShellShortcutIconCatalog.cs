namespace TalkRemind_WPF.Services;

/// <summary>
/// Shell 바로가기 아이콘 프리셋 목록. 이미지 생성은 ShellShortcutIconCatalog.Images.cs (WPF).
/// </summary>
public static partial class ShellShortcutIconCatalog
{
    public sealed record Preset(string Id, string Label);

    public static IReadOnlyList<Preset> Presets { get; } = new[]
    {
        new Preset("terminal", "터미널"),
        new Preset("server", "서버"),
        new Preset("database", "DB"),
        new Preset("globe", "웹"),
        new Preset("folder", "폴더"),
        new Preset("wrench", "도구"),
        new Preset("opencode_icon_black_50", "OpenCode"),
    };

    /// <summary>
    /// The catalog's own spelling of a known id (" Server " gives "server"); "" for null, blank or
    /// unknown ids, which all mean "no icon".
    /// </summary>
    public static string NormalizePresetId(string? presetId)
    {
        var id = (presetId ?? "").Trim();
        if (id.Length == 0) return "";
        return Presets.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
    }
}
