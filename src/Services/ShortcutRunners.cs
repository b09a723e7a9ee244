using System.Diagnostics;
using System.IO;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Services;

/// <summary>파일 바로가기 실행: 연결 프로그램으로 열기 / 탐색기에서 위치 열기.</summary>
public static class FileShortcutRunner
{
    /// <summary>Throws with a message for the panel's alert when the file is gone.</summary>
    public static void Run(FileShortcut s, WindowMover.ScreenBounds? screen)
    {
        var path = (s.Path ?? "").Trim();
        if (!File.Exists(path) && !Directory.Exists(path))
            throw new FileNotFoundException($"파일을 찾을 수 없습니다.\n{path}");
        var p = Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(path) ?? ""
        });
        if (screen != null) WindowMover.MoveWhenReady(p, screen);
    }

    /// <summary>Opens Explorer with the file selected; a missing file opens its folder if that exists.</summary>
    public static void OpenContainingFolder(FileShortcut s, WindowMover.ScreenBounds? screen)
    {
        var path = (s.Path ?? "").Trim();
        string args;
        if (File.Exists(path) || Directory.Exists(path)) args = $"/select,\"{path}\"";
        else if (Directory.Exists(Path.GetDirectoryName(path))) args = $"\"{Path.GetDirectoryName(path)}\"";
        else throw new DirectoryNotFoundException($"경로를 찾을 수 없습니다.\n{path}");
        var p = Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        if (screen != null) WindowMover.MoveWhenReady(p, screen);
    }
}

/// <summary>폴더 바로가기 실행: 탐색기로 폴더 열기.</summary>
public static class FolderShortcutRunner
{
    public static void Run(FolderShortcut s, WindowMover.ScreenBounds? screen)
    {
        var path = (s.Path ?? "").Trim();
        if (!Directory.Exists(path))
            throw new DirectoryNotFoundException($"폴더를 찾을 수 없습니다.\n{path}");
        var p = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        if (screen != null) WindowMover.MoveWhenReady(p, screen);
    }
}

/// <summary>
/// Shell 바로가기 실행. 명령 줄들을 임시 .cmd 파일로 써서 cmd로 돌린다.
/// AutoExit이면 끝나고 창을 닫고(/c), 아니면 창을 남긴다(/k). RunSilent는 창 없이 실행하되,
/// forceNewWindow(휠 클릭)이면 보이는 새 창으로 띄운다. RunAsAdmin은 UAC 승격.
/// </summary>
public static class ShellShortcutRunner
{
    public static void Run(ShellShortcut s, WindowMover.ScreenBounds? screen, bool forceNewWindow)
    {
        var lines = (s.Command ?? "").Replace("\r\n", "\n").Split('\n')
            .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) throw new InvalidOperationException("실행할 명령이 없습니다.");

        // A fresh file per run: cmd reads a batch file while running it, so an earlier run that is
        // still going must not see its file rewritten.
        var script = Path.Combine(Path.GetTempPath(), $"tellator_shell_{Guid.NewGuid():N}.cmd");
        // chcp 65001 lets Korean paths and text in the commands reach cmd intact (UTF-8 file).
        File.WriteAllText(script, "@echo off\r\nchcp 65001 >nul\r\n" + string.Join("\r\n", lines) + "\r\n",
            new System.Text.UTF8Encoding(false));

        bool silent = s.RunSilent && !forceNewWindow;
        bool keepOpen = !s.AutoExit && !silent;
        var psi = new ProcessStartInfo("cmd.exe", $"{(keepOpen ? "/k" : "/c")} \"{script}\"")
        {
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            UseShellExecute = s.RunAsAdmin || !silent,
            CreateNoWindow = silent && !s.RunAsAdmin,
        };
        if (s.RunAsAdmin) psi.Verb = "runas";
        if (silent && s.RunAsAdmin) psi.WindowStyle = ProcessWindowStyle.Hidden;

        var p = Process.Start(psi);
        if (screen != null && !silent) WindowMover.MoveWhenReady(p, screen);
    }
}
