/*
 * Describes one member row in a group. Owner status comes only from Role being exactly "owner", so
 * the default "member" and any other value display as an ordinary member, and NameDisplay adds a
 * self marker when IsMe is set.
 */
namespace TalkRemind_WPF.Models
{
    public class GroupMember
    {
        public string UserId      { get; set; } = "";
        public string UserName    { get; set; } = "";
        public string Role        { get; set; } = "member";
        public bool   IsOwner     => Role == "owner";
        public string RoleDisplay => IsOwner ? "방장" : "그룹원";
        public bool   IsRemovable { get; set; }
        public bool   IsMe        { get; set; }
        public string NameDisplay => IsMe ? UserName + " (나)" : UserName;
    }
}
