using System.IO;
using Postgrest.Attributes;
using Postgrest.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 새 버전 정보. Version/Url/Notes/IsUrgent 는 app_version 행에서, FileName 은 설치 파일 이름(URL 마지막 조각),
/// CurrentVersion 은 비교에 쓴 설치된 버전, ReleasedAt 은 행의 created_at.
/// </summary>
public class UpdateInfo(string version, string url, string notes, bool isUrgent, string fileName, string currentVersion, string releasedAt)
{
    public string Version { get; } = version;
    public string Url { get; } = url;
    public string Notes { get; } = notes;
    public bool IsUrgent { get; } = isUrgent;
    public string FileName { get; } = fileName;
    public string CurrentVersion { get; } = currentVersion;
    public string ReleasedAt { get; } = releasedAt;
}

[Table("app_version")]
public class AppVersionRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("version")] public string Version { get; set; } = "";
    [Column("notes")] public string? Notes { get; set; }
    [Column("is_urgent")] public bool IsUrgent { get; set; }
    [Column("download_url")] public string? DownloadUrl { get; set; }
    [Column("created_at")] public string? CreatedAt { get; set; }
}

/// <summary>
/// 업데이트 확인 — app_version 테이블의 가장 최근 릴리스(created_at 기준)가 설치된 버전보다 높으면 알려 준다.
/// 다운로드·재시작은 UpdateService.App.cs.
/// </summary>
public static partial class UpdateService
{
    /// <summary>로그인한 앱의 백엔드 연결.</summary>
    private static SupabaseService Db => ((App)System.Windows.Application.Current!).Supabase!;

    /// <summary>설치된 앱 버전(어셈블리 버전).</summary>
    private static Version CurrentVersion => Normalize(typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>새 버전이 없거나 확인에 실패하면 null.</summary>
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            var res = await Db.GetClient().From<AppVersionRow>()
                .Order("created_at", Postgrest.Constants.Ordering.Descending)
                .Limit(1)
                .Get();
            var row = res.Models.FirstOrDefault();
            if (row == null || !System.Version.TryParse(row.Version.Trim().TrimStart('v', 'V'), out var latest)) return null;
            var current = CurrentVersion;
            if (Normalize(latest) <= current) return null;
            var url = row.DownloadUrl ?? "";
            var fileName = Uri.TryCreate(url, UriKind.Absolute, out var u) ? Path.GetFileName(u.LocalPath) : "";
            return new UpdateInfo(row.Version, url, row.Notes ?? "", row.IsUrgent, fileName, current.ToString(), row.CreatedAt ?? "");
        }
        catch { return null; }
    }

    /// <summary>빠진 자리는 0 으로 채운다 — "1.2" 와 "1.2.0.0" 을 같게 본다.</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
