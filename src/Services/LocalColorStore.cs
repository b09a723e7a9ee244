using System.IO;
using System.Text.Json;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 서버 마이그레이션 전에 PC에 저장되던 프로젝트 색상(projectId → "#RRGGBB").
/// MainViewModel이 한 번 읽어 서버로 옮긴 뒤 지운다.
/// </summary>
public static class LocalColorStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "project_colors.json");

    /// <summary>
    /// A missing or unreadable file gives an empty map, so there is simply nothing to migrate.
    /// </summary>
    public static Dictionary<string, string> Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { return new(); }
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
