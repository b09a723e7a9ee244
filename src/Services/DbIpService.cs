using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace TalkRemind_WPF.Services;

/// <summary>DB 서버 목록의 한 항목 (이름 + IP).</summary>
public class DbServer
{
    public string Name { get; set; } = "";
    public string Ip { get; set; } = "";
}

/// <summary>
/// Zentatra DB 서버 IP 전환.
/// 현재 IP = Windows hosts 파일에서 appsettings.json의 DbIp:HostName 호스트가 가리키는 주소.
/// 저장된 서버 목록은 %AppData%\Tellator\db_servers.json.
/// hosts 파일 쓰기에는 보통 관리자 권한이 필요하므로, 일반 쓰기가 실패하면 UAC 승격 복사로 다시 시도한다.
/// </summary>
public static class DbIpService
{
    private static string ServersPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "db_servers.json");

    private static string HostsPath => Path.Combine(Environment.SystemDirectory, "drivers", "etc", "hosts");

    private static string? _hostName;

    /// <summary>
    /// appsettings.json의 DbIp:HostName. Read once; an empty string means none is configured.
    /// </summary>
    private static string HostName => _hostName ??= AppSettingsFile.Get("DbIp", "HostName");

    public static string GetCurrentIp() => ReadCurrentIp(HostsPath, HostName);

    public static List<DbServer> LoadServers() => LoadServers(ServersPath);

    public static void SaveServers(List<DbServer> servers) => SaveServers(ServersPath, servers);

    /// <summary>
    /// Plain write. False when no host name is configured or the file cannot be written (no admin
    /// rights), so the caller can retry with SetCurrentIpElevated.
    /// </summary>
    public static bool SetCurrentIp(string ip) => WriteCurrentIp(HostsPath, HostName, ip);

    /// <summary>
    /// Writes the new hosts text to a temp file and copies it over the hosts file from an elevated
    /// cmd (UAC prompt). Blocks until the copy ends; false when the prompt is refused or the copy
    /// fails.
    /// </summary>
    public static bool SetCurrentIpElevated(string ip)
    {
        var host = HostName;
        if (host.Length == 0 || string.IsNullOrWhiteSpace(ip)) return false;
        var temp = Path.Combine(Path.GetTempPath(), $"tellator_hosts_{Guid.NewGuid():N}");
        try
        {
            var text = File.Exists(HostsPath) ? File.ReadAllText(HostsPath) : "";
            File.WriteAllText(temp, WithIp(text, host, ip.Trim()));
            using var p = Process.Start(new ProcessStartInfo("cmd.exe", $"/c copy /y \"{temp}\" \"{HostsPath}\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            });
            if (p == null) return false;
            p.WaitForExit();
            return p.ExitCode == 0 && ReadCurrentIp(HostsPath, host) == ip.Trim();
        }
        catch (Win32Exception) { return false; }   // UAC 거부
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        finally
        {
            try { File.Delete(temp); } catch { }
        }
    }

    // ── 파일 처리 (경로를 받는 부분; 테스트도 이 경로로 들어온다) ──

    internal static List<DbServer> LoadServers(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            return JsonSerializer.Deserialize<List<DbServer>>(File.ReadAllText(path)) ?? new();
        }
        catch { return new(); }
    }

    internal static void SaveServers(string path, List<DbServer> servers)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(servers, new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static string ReadCurrentIp(string hostsPath, string host)
    {
        if (host.Length == 0) return "";
        try { return File.Exists(hostsPath) ? ReadIp(File.ReadAllText(hostsPath), host) ?? "" : ""; }
        catch { return ""; }
    }

    internal static bool WriteCurrentIp(string hostsPath, string host, string ip)
    {
        if (host.Length == 0 || string.IsNullOrWhiteSpace(ip)) return false;
        try
        {
            var text = File.Exists(hostsPath) ? File.ReadAllText(hostsPath) : "";
            File.WriteAllText(hostsPath, WithIp(text, host, ip.Trim()));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The address of the first active line naming the host: "10.0.0.5  db  # main" gives
    /// "10.0.0.5" for "db"; commented-out lines don't count.
    /// </summary>
    private static string? ReadIp(string hostsText, string host)
    {
        foreach (var line in hostsText.Split('\n'))
        {
            var tokens = Tokens(line);
            if (tokens.Length >= 2 && tokens.Skip(1).Contains(host, StringComparer.OrdinalIgnoreCase))
                return tokens[0];
        }
        return null;
    }

    /// <summary>
    /// Every active line naming the host gets the new address in front, keeping its names and
    /// comment; with no such line, "ip\thost" is appended. Line endings are kept.
    /// </summary>
    private static string WithIp(string hostsText, string host, string ip)
    {
        var newline = hostsText.Contains("\r\n") ? "\r\n" : "\n";
        var lines = hostsText.Replace("\r\n", "\n").Split('\n').ToList();
        bool found = false;
        for (int i = 0; i < lines.Count; i++)
        {
            var tokens = Tokens(lines[i]);
            if (tokens.Length < 2 || !tokens.Skip(1).Contains(host, StringComparer.OrdinalIgnoreCase)) continue;
            var rest = lines[i].TrimStart();
            lines[i] = ip + rest.Substring(tokens[0].Length);
            found = true;
        }
        if (!found)
        {
            // Drops the trailing empty entry so the new line follows the last real one.
            if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
            lines.Add($"{ip}\t{host}");
            lines.Add("");
        }
        return string.Join(newline, lines);
    }

    private static string[] Tokens(string line)
    {
        var hash = line.IndexOf('#');
        var body = hash >= 0 ? line[..hash] : line;
        return body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    }
}
