/*
 * Describes a folder shortcut with the same label and preview rules as the file shortcut, except
 * that a set Name is trimmed before display and the empty-path fallback is the folder label. It
 * raises no change notifications, so views bound to it do not refresh when it is edited.
 */
using System.Linq;

namespace TalkRemind_WPF.Models
{
    public sealed class FolderShortcut
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";

        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name.Trim();
                // Trailing separators are removed so the last folder is found: a path ending in
                // "\projects\" gives "projects".
                var pathValue = (Path ?? string.Empty).Trim().TrimEnd('\\', '/');
                if (string.IsNullOrWhiteSpace(pathValue))
                    return "폴더";
                try
                {
                    var folderName = System.IO.Path.GetFileName(pathValue);
                    return string.IsNullOrWhiteSpace(folderName) ? pathValue : folderName;
                }
                catch
                {
                    // Any exception from GetFileName falls back to the trimmed path.
                    return pathValue;
                }
            }
        }

        public string PathPreview
        {
            get
            {
                // Only the first two non-blank trimmed lines of Path are shown, joined with the
                // platform newline.
                var parts = (Path ?? string.Empty)
                    .Replace("\r\n", "\n")
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Take(2)
                    .ToArray();
                return parts.Length == 0 ? string.Empty : string.Join(Environment.NewLine, parts);
            }
        }
    }
}
