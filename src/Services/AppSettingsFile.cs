using System;
using System.IO;
using System.Text.Json;

namespace TalkRemind_WPF.Services;

/// <summary>appsettings.json beside the exe: the addresses and keys the app reads as section:key ("" when absent).</summary>
public static class AppSettingsFile
{
    public static string Get(string section, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json")));
            return doc.RootElement.TryGetProperty(section, out var s) && s.ValueKind == JsonValueKind.Object
                   && s.TryGetProperty(key, out var v) ? (v.GetString() ?? "").Trim() : "";
        }
        catch { return ""; }
    }
}
