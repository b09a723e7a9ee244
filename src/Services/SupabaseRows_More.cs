/*
 * Defines the Postgrest models for the other tables. Each class maps to a table through its Table
 * attribute, and each property maps to a column. PrimaryKey marks the key used to address a row.
 * Columns marked ignoreOnInsert are left out of insert payloads, so the database fills them, but
 * they are still read back.
 */
using Postgrest.Attributes;
using Postgrest.Models;

namespace TalkRemind_WPF.Services;

/// <summary>
/// The remaining table models. As in SupabaseRows_Tables.cs, timestamps stay as strings, and
/// columns the database fills (created_at, memo updated_at, groups.join_code) are left out of
/// inserts.
/// </summary>
[Table("memo_messages")]
public class MemoMessageRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("thread_room_id")] public string ThreadRoomId { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("checked")] public bool Checked { get; set; }
    /// <summary>
    /// sort_order is a nullable long, so a row without an order keeps null rather than 0.
    /// </summary>
    [Column("sort_order")] public long? SortOrder { get; set; }
    /// <summary>
    /// created_at and updated_at are filled by the database on insert and only read back here.
    /// </summary>
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    [Column("updated_at", ignoreOnInsert: true)] public string? UpdatedAt { get; set; }
    [Column("has_attachment")] public bool HasAttachment { get; set; }
    /// <summary>
    /// The attachment size is held as a byte count in a long.
    /// </summary>
    [Column("attachment_bytes")] public long AttachmentBytes { get; set; }
    /// <summary>
    /// Both a single tag_id and a tag_ids string are mapped; TagIds is the one LocalSearchCache
    /// keeps.
    /// </summary>
    [Column("tag_id")] public string? TagId { get; set; }
    [Column("tag_ids")] public string? TagIds { get; set; }
    /// <summary>
    /// ParentId is nullable, so a memo need not have a parent.
    /// </summary>
    [Column("parent_id")] public string? ParentId { get; set; }
}

/// <summary>Tombstone of a deleted memo, written by the database when a memo row is deleted.</summary>
[Table("deleted_memos")]
public class DeletedMemoRow : BaseModel
{
    /// <summary>
    /// Keyed by the deleted memo's id, which is the same id the memos table in LocalSearchCache
    /// uses.
    /// </summary>
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    /// <summary>
    /// DeletedAt stays a string like the other timestamps here.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

/// <summary>
/// The code text itself is the key, with only an active flag beside it.
/// </summary>
[Table("invite_codes")]
public class InviteCodeRow : BaseModel
{
    [PrimaryKey("code")] public string Code { get; set; } = "";
    [Column("is_active")] public bool IsActive { get; set; }
}

/// <summary>
/// Same shape as invite_codes: the code is the key and only an active flag is stored.
/// </summary>
[Table("tester_keys")]
public class TesterKeyRow : BaseModel
{
    [PrimaryKey("code")] public string Code { get; set; } = "";
    [Column("is_active")] public bool IsActive { get; set; }
}

/// <summary>start_at/end_at are UTC round-trip strings; the id is generated on the client.</summary>
[Table("events")]
public class EventRow : BaseModel
{
    /// <summary>
    /// The client-made id is the key, so the row can be addressed by it from the first insert.
    /// </summary>
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    /// <summary>
    /// ProjectId and GroupId are both nullable, so an event need not belong to either.
    /// </summary>
    [Column("project_id")] public string? ProjectId { get; set; }
    [Column("group_id")] public string? GroupId { get; set; }
    /// <summary>
    /// UpdatedBy is written by the client, unlike UpdatedAt, which the database fills on insert.
    /// </summary>
    [Column("updated_by")] public string? UpdatedBy { get; set; }
    [Column("title")] public string Title { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("start_at")] public string StartAt { get; set; } = "";
    [Column("end_at")] public string? EndAt { get; set; }
    /// <summary>
    /// The notify options are four independent boolean columns.
    /// </summary>
    [Column("notify")] public bool Notify { get; set; }
    [Column("notify_on_start")] public bool NotifyOnStart { get; set; }
    [Column("notify_daily")] public bool NotifyDaily { get; set; }
    [Column("notify_on_end")] public bool NotifyOnEnd { get; set; }
    /// <summary>
    /// RepeatType is nullable, while RepeatDays and RepeatDayOfMonth are plain ints that always
    /// carry a number.
    /// </summary>
    [Column("repeat_type")] public string? RepeatType { get; set; }
    [Column("repeat_days")] public int RepeatDays { get; set; }
    [Column("repeat_day_of_month")] public int RepeatDayOfMonth { get; set; }
    [Column("updated_at", ignoreOnInsert: true)] public string? UpdatedAt { get; set; }
    /// <summary>
    /// A set DeletedAt marks the event as deleted while the row remains.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

/// <summary>holiday_date arrives as "yyyy-MM-dd".</summary>
[Table("public_holidays")]
public class PublicHolidayRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("country_code")] public string CountryCode { get; set; } = "";
    /// <summary>
    /// The date is kept as text and not as a date type, so callers parse it themselves.
    /// </summary>
    [Column("holiday_date")] public string HolidayDate { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    /// <summary>
    /// IsSubstitute flags a substitute entry for a holiday.
    /// </summary>
    [Column("is_substitute")] public bool IsSubstitute { get; set; }
}

[Table("groups")]
public class GroupRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("owner_id")] public string OwnerId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("color")] public string? Color { get; set; }
    /// <summary>
    /// The database generates join_code and insert ignores it, so a new group only has its code
    /// once the row is read back.
    /// </summary>
    [Column("join_code", ignoreOnInsert: true)] public string? JoinCode { get; set; }
    /// <summary>
    /// Deletion is again recorded as a timestamp on the row.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}

/// <summary>One row per (group, user); leaving sets left_at instead of deleting the row.</summary>
[Table("group_members")]
public class GroupMemberRow : BaseModel
{
    /// <summary>
    /// Two PrimaryKey attributes form a composite key of group_id and user_id, so a user has at
    /// most one row per group.
    /// </summary>
    [PrimaryKey("group_id")] public string GroupId { get; set; } = "";
    [PrimaryKey("user_id")] public string UserId { get; set; } = "";
    /// <summary>
    /// New members default to the role "member".
    /// </summary>
    [Column("role")] public string Role { get; set; } = "member";
    [Column("display_name")] public string? DisplayName { get; set; }
    /// <summary>
    /// LeftAt is null while the member is still in the group.
    /// </summary>
    [Column("left_at")] public string? LeftAt { get; set; }
}

/// <summary>Shared by all users; id is "{nx}_{ny}_{yyyyMMdd}_{HH00}".</summary>
[Table("weather_cache")]
public class WeatherCacheRow : BaseModel
{
    /// <summary>
    /// The id is built from the slot, so every user asking for the same grid point and hour reads
    /// and writes the same row.
    /// </summary>
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("nx")] public int Nx { get; set; }
    [Column("ny")] public int Ny { get; set; }
    [Column("base_date")] public string BaseDate { get; set; } = "";
    [Column("base_time")] public string BaseTime { get; set; } = "";
    /// <summary>
    /// The stored values are nullable, so a slot missing a value keeps null instead of 0.
    /// </summary>
    [Column("t1h")] public double? T1h { get; set; }
    [Column("reh")] public int? Reh { get; set; }
    [Column("rn1")] public double? Rn1 { get; set; }
    [Column("pty")] public int? Pty { get; set; }
    [Column("sky")] public int? Sky { get; set; }
}

[Table("color_history")]
public class ColorHistoryRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    /// <summary>
    /// Hex is stored as text, and Name is optional.
    /// </summary>
    [Column("hex")] public string Hex { get; set; } = "";
    [Column("name")] public string? Name { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
}

[Table("clipboard_history")]
public class ClipboardHistoryRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("text")] public string Text { get; set; } = "";
    /// <summary>
    /// CopiedAt is nullable and, unlike created_at elsewhere, is sent on insert.
    /// </summary>
    [Column("copied_at")] public string? CopiedAt { get; set; }
}

[Table("snippets")]
public class SnippetRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("shortcut")] public string Shortcut { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    /// <summary>
    /// SortOrder is an int here, unlike the nullable long on memo_messages.
    /// </summary>
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
}

[Table("rest_requests")]
public class RestRequestRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("method")] public string Method { get; set; } = "";
    [Column("url")] public string Url { get; set; } = "";
    /// <summary>
    /// Headers and Body are plain text columns and default to empty strings.
    /// </summary>
    [Column("headers")] public string Headers { get; set; } = "";
    [Column("body")] public string Body { get; set; } = "";
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
}

[Table("tags")]
public class TagRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    /// <summary>
    /// Color is a non-null string that defaults to empty.
    /// </summary>
    [Column("color")] public string Color { get; set; } = "";
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
}

/// <summary>Timer cards; the id is the card's own id, so saving again updates the row.</summary>
[Table("timers")]
public class TimerRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    /// <summary>
    /// TotalSeconds is a double, so fractional seconds are kept.
    /// </summary>
    [Column("total_seconds")] public double TotalSeconds { get; set; }
    [Column("is_stopwatch")] public bool IsStopwatch { get; set; }
    [Column("sort_order")] public int SortOrder { get; set; }
}

/// <summary>One relayed timer snapshot per user.</summary>
[Table("timer_states")]
public class TimerStateRow : BaseModel
{
    /// <summary>
    /// user_id is the key, so each user has exactly one snapshot row and a new write replaces it.
    /// </summary>
    [PrimaryKey("user_id")] public string UserId { get; set; } = "";
    [Column("total_seconds")] public double TotalSeconds { get; set; }
    /// <summary>
    /// EndEpoch is nullable, so a snapshot may carry no end time.
    /// </summary>
    [Column("end_epoch")] public long? EndEpoch { get; set; }
    [Column("remaining_seconds")] public double RemainingSeconds { get; set; }
    [Column("paused")] public bool Paused { get; set; }
    [Column("done")] public bool Done { get; set; }
    [Column("device_id")] public string? DeviceId { get; set; }
    /// <summary>
    /// UpdatedAt is a DateTime rather than a string and is not ignored on insert, so the client
    /// supplies it.
    /// </summary>
    [Column("updated_at")] public DateTime UpdatedAt { get; set; }
}

/// <summary>Shared settings: the JSON blob plus the values also kept as columns.</summary>
[Table("user_settings")]
public class UserSettingsRow : BaseModel
{
    [PrimaryKey("user_id")] public string UserId { get; set; } = "";
    /// <summary>
    /// The full settings travel as JSON text, and the columns below repeat some of its values.
    /// </summary>
    [Column("settings_json")] public string? SettingsJson { get; set; }
    [Column("send_on_enter")] public bool SendOnEnter { get; set; }
    [Column("show_unread_badge")] public bool ShowUnreadBadge { get; set; }
    [Column("double_click_to_check")] public bool DoubleClickToCheck { get; set; }
    [Column("dash_separator")] public bool DashSeparator { get; set; }
    [Column("close_to_tray")] public bool CloseToTray { get; set; }
    [Column("auto_lock_enabled")] public bool AutoLockEnabled { get; set; }
    [Column("auto_lock_minutes")] public int AutoLockMinutes { get; set; }
    [Column("use_12_hour")] public bool Use12Hour { get; set; }
    [Column("chat_left_align")] public bool ChatLeftAlign { get; set; }
    [Column("hide_message_time")] public bool HideMessageTime { get; set; }
    [Column("calendar_open")] public bool CalendarOpen { get; set; }
    /// <summary>
    /// Theme defaults to an empty string.
    /// </summary>
    [Column("theme")] public string Theme { get; set; } = "";
}

/// <summary>Share codes; readable by other users, who import a memo pad by its code.</summary>
[Table("memo_share_codes")]
public class MemoShareCodeRow : BaseModel
{
    /// <summary>
    /// The code itself is the key, so two shares cannot use the same code.
    /// </summary>
    [PrimaryKey("code")] public string Code { get; set; } = "";
    [Column("room_id")] public string RoomId { get; set; } = "";
    [Column("content")] public string Content { get; set; } = "";
    [Column("title")] public string? Title { get; set; }
    [Column("expires_at")] public string ExpiresAt { get; set; } = "";
}

[Table("notepad_content")]
public class NotepadContentRow : BaseModel
{
    /// <summary>
    /// Keyed by room id, so each room has one notepad text, and Content may be null.
    /// </summary>
    [PrimaryKey("room_id")] public string RoomId { get; set; } = "";
    [Column("content")] public string? Content { get; set; }
}

[Table("sticky_notes")]
public class StickyNoteRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("title")] public string? Title { get; set; }
    [Column("content")] public string Content { get; set; } = "";
    [Column("bg_color")] public string? BgColor { get; set; }
    [Column("sort_order")] public int SortOrder { get; set; }
    [Column("is_floating")] public bool IsFloating { get; set; }
    /// <summary>
    /// Position and size are nullable, so a note may have no stored floating geometry.
    /// </summary>
    [Column("float_x")] public double? FloatX { get; set; }
    [Column("float_y")] public double? FloatY { get; set; }
    [Column("float_width")] public double? FloatWidth { get; set; }
    [Column("float_height")] public double? FloatHeight { get; set; }
    [Column("font_size")] public double? FontSize { get; set; }
    /// <summary>
    /// Deletion here is a boolean flag, unlike the deleted_at timestamps of other tables.
    /// </summary>
    [Column("is_deleted")] public bool IsDeleted { get; set; }
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    [Column("updated_at", ignoreOnInsert: true)] public string? UpdatedAt { get; set; }
}

[Table("url_shortcuts")]
public class UrlShortcutRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("user_id")] public string UserId { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("url")] public string Url { get; set; } = "";
    [Column("created_at", ignoreOnInsert: true)] public string? CreatedAt { get; set; }
    /// <summary>
    /// DeletedAt marks a deleted shortcut with a timestamp while the row remains.
    /// </summary>
    [Column("deleted_at")] public string? DeletedAt { get; set; }
}
