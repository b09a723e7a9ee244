using System.IO;
using System.Text.Json;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;

namespace TalkRemind_WPF.Services;

/// <summary>
/// Keeps the signed-in session in AppData\Tellator\session.json (next to settings*.json), so the
/// next start restores it. Read and write failures count as "no session".
/// </summary>
public class SupabaseSessionHandler : IGotrueSessionPersistence<Session>
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Tellator", "session.json");

    public void SaveSession(Session session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(session));
        }
        catch { }
    }

    public void DestroySession()
    {
        try { File.Delete(FilePath); } catch { }
    }

    public Session? LoadSession()
    {
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<Session>(File.ReadAllText(FilePath)) : null; }
        catch { return null; }
    }
}
