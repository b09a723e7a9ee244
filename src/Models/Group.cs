/*
 * Holds a group the user belongs to. Name, join code and member count raise change notifications,
 * and a change to MemberCount also re-announces its display string. Color and IsOwner are plain
 * properties.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalkRemind_WPF.Models
{
    public class Group : INotifyPropertyChanged
    {
        public string  Id        { get; set; } = "";
        public string  OwnerId   { get; set; } = "";
        private string _name     = "";
        public string  Name       { get => _name;     set { _name = value;     OnPropertyChanged(); } }
        public string? Color      { get; set; }
        public bool    IsOwner    { get; set; }
        private string _joinCode = "";
        public string  JoinCode   { get => _joinCode; set { _joinCode = value; OnPropertyChanged(); } }

        private int _memberCount;
        public int MemberCount
        {
            get => _memberCount;
            set { _memberCount = value; OnPropertyChanged(); OnPropertyChanged(nameof(MemberCountDisplay)); }
        }
        /// <summary>
        /// A count of zero or less shows nothing, while 5 shows "5명".
        /// </summary>
        public string MemberCountDisplay => _memberCount > 0 ? $"{_memberCount}명" : "";

        /// <summary>
        /// Non-owners get an empty role label; IsOwner raises no notification, so this label only
        /// changes in views that rebind.
        /// </summary>
        public string RoleDisplay => IsOwner ? "방장" : "";

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string? n = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
