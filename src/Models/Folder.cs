/*
 * Represents a folder in a project. The name, thread room count, icon and color raise
 * PropertyChanged through a helper that takes the caller's member name, so each setter reports
 * only itself. CreatedAt and DeletedAt are kept as raw strings and are not parsed here.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalkRemind_WPF.Models
{
    public class Folder : INotifyPropertyChanged
    {
        public string Id        { get; set; } = "";
        public string ProjectId { get; set; } = "";
        private string _name    = "";
        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(); }
        }
        public string CreatedAt    { get; set; } = "";
        public string? DeletedAt   { get; set; }

        /// <summary>
        /// The backing field starts at 0, so the count reads zero until something assigns it.
        /// </summary>
        private int     _threadRoomCount;
        public int ThreadRoomCount
        {
            get => _threadRoomCount;
            set { _threadRoomCount = value; OnPropertyChanged(); }
        }

        private string? _icon  = null;
        private string? _color = null;
        public string? Icon
        {
            get => _icon;
            set { _icon = value; OnPropertyChanged(); }
        }
        public string? Color
        {
            get => _color;
            set { _color = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Returning Name lets a control that shows the object without a template display the
        /// folder's name.
        /// </summary>
        public override string ToString() => Name;
    }
}
