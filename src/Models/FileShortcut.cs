/*
 * Describes a file shortcut whose Id defaults to a new GUID string and whose icon image is left
 * out of JSON serialization, so the icon must be set separately after loading. DisplayName and
 * PathPreview build the label and a short path preview from Name and Path.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows.Media;

namespace TalkRemind_WPF.Models
{
    public sealed class FileShortcut : INotifyPropertyChanged
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";

        private ImageSource? _iconSource;

        [JsonIgnore]
        public ImageSource? IconSource
        {
            get => _iconSource;
            set
            {
                _iconSource = value;
                // IconSource is the only property here that raises PropertyChanged; changes to
                // Name or Path are not announced.
                PropertyChanged?.Invoke(this, new(nameof(IconSource)));
            }
        }

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name;
                // Trailing slashes are trimmed first, so a path ending in "\docs\" gives "docs"
                // instead of an empty file name.
                var pathValue = (Path ?? string.Empty).Trim().TrimEnd('\\', '/');
                if (string.IsNullOrWhiteSpace(pathValue))
                    return "파일";
                try
                {
                    var fileName = System.IO.Path.GetFileName(pathValue);
                    return string.IsNullOrWhiteSpace(fileName) ? pathValue : fileName;
                }
                catch
                {
                    // If GetFileName throws, the trimmed path itself becomes the label.
                    return pathValue;
                }
            }
        }

        public string PathPreview
        {
            get
            {
                // Path may hold several lines: CRLF is normalized, blank lines are dropped,
                // entries are trimmed, and at most the first two are kept.
                var parts = (Path ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Take(2)
                    .ToArray();
                return parts.Length == 0 ? string.Empty : string.Join(Environment.NewLine, parts);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
