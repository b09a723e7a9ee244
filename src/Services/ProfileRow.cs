/*
 * Maps one row of the profiles table through Postgrest column attributes; the nullable strings are
 * columns that may hold no value, while the flags default to false.
 */
using Postgrest.Attributes;
using Postgrest.Models;

namespace TalkRemind_WPF.Services;

[Table("profiles")]
public class ProfileRow : BaseModel
{
    [PrimaryKey("id")] public string Id { get; set; } = "";
    [Column("name")] public string Name { get; set; } = "";
    [Column("pin_key")] public string? PinKey { get; set; }
    [Column("invite_code")] public string? InviteCode { get; set; }
    [Column("is_tester")] public bool IsTester { get; set; }
    [Column("tester_key")] public string? TesterKey { get; set; }
    [Column("is_admin")] public bool IsAdmin { get; set; }
}
