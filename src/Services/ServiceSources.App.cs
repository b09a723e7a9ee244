namespace TalkRemind_WPF.Services;

// 정적 서비스들이 쓰는 백엔드 연결: 앱에서는 로그인한 App.Supabase 와 appsettings.json.
public static partial class TagService { private static SupabaseService Db => ((App)System.Windows.Application.Current).Supabase; }
public static partial class SnippetService { private static SupabaseService Db => ((App)System.Windows.Application.Current).Supabase; }

public static partial class R2UploadService
{
    private static string? _baseUrl;
    private static string? Token => ((App)System.Windows.Application.Current).Supabase.AccessToken;

    /// <summary>appsettings.json 의 ObjectStore:Url (파일 저장소 주소). 한 번 읽어 둔다.</summary>
    private static string BaseUrl => _baseUrl ??= AppSettingsFile.Get("ObjectStore", "Url");
}
