using System.Text.Json.Serialization;

namespace TalkRemind_WPF.Services;

/// <summary>One row of the list_group_members RPC.</summary>
public class GroupMemberInfo
{
    [JsonPropertyName("user_id")] public string UserId { get; set; } = "";
    [JsonPropertyName("user_name")] public string UserName { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
}

/// <summary>One row of the join_group_by_code RPC.</summary>
public class GroupJoinResult
{
    [JsonPropertyName("group_name")] public string? GroupName { get; set; }
}
