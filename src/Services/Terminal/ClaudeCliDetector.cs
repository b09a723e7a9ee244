using System.IO;

namespace TalkRemind_WPF.Services.Terminal;

/// <summary>
/// 설치된 claude CLI 실행 파일을 찾는다 — PATH를 먼저, 그다음 설치 프로그램/npm이 쓰는 흔한 폴더.
/// </summary>
public static class ClaudeCliDetector
{
    public static bool IsInstalled() => ResolvePath() != null;

    /// <summary>claude 실행 파일의 전체 경로. 없으면 null.</summary>
    public static string? ResolvePath()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return FindExecutable("claude",
            Path.Combine(home, ".local", "bin"),          // 네이티브 설치 프로그램
            Path.Combine(home, ".claude", "local"),       // 로컬 설치
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"), // npm -g (Windows)
            Path.Combine(home, ".npm-global", "bin"),
            "/usr/local/bin",
            "/opt/homebrew/bin");
    }

    /// <summary>
    /// PATH의 각 폴더, 이어서 extraDirs에서 name 실행 파일을 찾는다. Windows에서는 .exe를 .cmd/.bat보다 먼저 본다.
    /// </summary>
    internal static string? FindExecutable(string name, params string[] extraDirs)
    {
        string[] candidates = OperatingSystem.IsWindows()
            ? [name + ".exe", name + ".cmd", name + ".bat"]
            : [name];
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Concat(extraDirs);
        foreach (var dir in dirs)
        {
            foreach (var file in candidates)
            {
                try
                {
                    var full = Path.Combine(dir.Trim('"'), file);
                    if (File.Exists(full)) return full;
                }
                catch (ArgumentException) { }
            }
        }
        return null;
    }
}
