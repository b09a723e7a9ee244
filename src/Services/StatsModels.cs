/*
 * Plain data classes that System.Text.Json fills from snake_case JSON through JsonPropertyName.
 * They hold overall admin totals with a per-user storage list, per-day growth figures and
 * active-user entries. Counts and byte sizes are long, while days and timestamps stay as strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalkRemind_WPF.Services;

public class AdminStats
{
    [JsonPropertyName("user_count")] public long UserCount { get; set; }
    [JsonPropertyName("message_count")] public long MessageCount { get; set; }
    [JsonPropertyName("total_attachment_bytes")] public long TotalAttachmentBytes { get; set; }
    [JsonPropertyName("attachment_count")] public long AttachmentCount { get; set; }
    [JsonPropertyName("project_count")] public long ProjectCount { get; set; }
    [JsonPropertyName("folder_count")] public long FolderCount { get; set; }
    [JsonPropertyName("db_size_bytes")] public long DbSizeBytes { get; set; }
    /// <summary>
    /// Starts as an empty list, so a reply without per_user_storage still yields a usable list.
    /// </summary>
    [JsonPropertyName("per_user_storage")] public List<UserStorageStat> PerUserStorage { get; set; } = new();
}

public class UserStorageStat
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("storage_bytes")] public long StorageBytes { get; set; }
    [JsonPropertyName("message_count")] public long MessageCount { get; set; }
}

public class DailyStat
{
    /// <summary>
    /// The day stays as the raw JSON string and is not parsed into a date.
    /// </summary>
    [JsonPropertyName("day")] public string Day { get; set; } = "";
    [JsonPropertyName("msg_count")] public long MsgCount { get; set; }
    [JsonPropertyName("bytes_added")] public long BytesAdded { get; set; }
}

public class AdminGrowthStats
{
    /// <summary>
    /// Starts empty, so a reply without daily_stats still yields a list.
    /// </summary>
    [JsonPropertyName("daily_stats")] public List<DailyStat> DailyStats { get; set; } = new();
}

public class ActiveUser
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("activity_count")] public long ActivityCount { get; set; }
    /// <summary>
    /// Kept as the raw string from the JSON.
    /// </summary>
    [JsonPropertyName("last_activity_at")] public string LastActivityAt { get; set; } = "";
}
