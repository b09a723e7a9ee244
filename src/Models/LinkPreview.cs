/*
 * Holds the metadata for one link preview.
 */
namespace TalkRemind_WPF.Models
{
    public class LinkPreview
    {
        public string  Url          { get; set; } = "";
        public string  Title        { get; set; } = "";
        public string  Description  { get; set; } = "";
        public string  ImageUrl     { get; set; } = "";
        public string? FaviconPath  { get; set; }
        public string  Domain       { get; set; } = "";
        /// <summary>
        /// Content requires a non-empty Title or Description; an image URL or favicon alone does
        /// not count.
        /// </summary>
        public bool    HasContent   => !string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(Description);
    }
}
