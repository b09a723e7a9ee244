/*
 * Maps one row of the dev_requests table for the Postgrest client, each property bound to the
 * named column.
 */
using Postgrest.Attributes;
using Postgrest.Models;

namespace TalkRemind_WPF.Services;

[Table("dev_requests")]
public class DevRequestRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("user_name")] public string UserName { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("checked")] public bool Checked { get; set; }
    /// <summary>
    /// is_deleted and created_at are left out of inserts, so a new request does not send them.
    /// </summary>
    [Column("is_deleted", ignoreOnInsert: true)] public bool IsDeleted { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
}
