/*
 * Postgrest models for the projects, folders and thread_rooms tables, each property bound to the
 * named column. A folder refers to a project through project_id, and a thread room may refer to a
 * project and a folder, both nullable. Columns marked ignoreOnInsert are left out of inserts.
 */
using Postgrest.Attributes;
using Postgrest.Models;

namespace TalkRemind_WPF.Services;

[Table("projects")]
public class ProjectRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("icon")] public string? Icon { get; set; }
    [Column("color")] public string? Color { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    /// <summary>
    /// deleted_at is not marked ignoreOnInsert, unlike the other timestamps here, so it is part of
    /// inserts.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
    [Column("archived_at", ignoreOnInsert: true)] public string? ArchivedAt { get; set; }
    [Column("locked_at", ignoreOnInsert: true)] public string? LockedAt { get; set; }
}

[Table("folders")]
public class FolderRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("project_id")] public string ProjectId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("icon")] public string? Icon { get; set; }
    [Column("color")] public string? Color { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    /// <summary>
    /// As with projects, deleted_at is sent on insert while created_at is not.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

[Table("thread_rooms")]
public class ThreadRoomRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("title")] public string Title { get; set; } = "";
    /// <summary>
    /// Both links are nullable, so a room can exist without a project or folder.
    /// </summary>
    [Column("project_id")] public string? ProjectId { get; set; }
    [Column("folder_id")] public string? FolderId { get; set; }
    [Column("pinned")] public bool Pinned { get; set; }
    [Column("favorite")] public bool Favorite { get; set; }
    [Column("is_quick_notes")] public bool IsQuickNotes { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    /// <summary>
    /// created_at and updated_at are not sent on insert, while deleted_at is.
    /// </summary>
    [Column("updated_at", ignoreOnInsert: true)] public string? UpdatedAt { get; set; }
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}
