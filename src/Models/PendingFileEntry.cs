/*
 * Holds a file's path, display name and MIME type unchanged after construction, and reports
 * whether it counts as an image.
 */
namespace TalkRemind_WPF.Models;

public sealed class PendingFileEntry
{
    public string  FilePath { get; }
    public string  FileName { get; }
    public string  Mime     { get; }
    /// <summary>
    /// SVG is excluded even though its MIME type starts with image/.
    /// </summary>
    public bool    IsImage  => Mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                               && !Mime.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase);

    public PendingFileEntry(string filePath, string fileName, string mime)
    {
        FilePath = filePath;
        FileName = fileName;
        Mime     = mime;
    }
}
