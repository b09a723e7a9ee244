using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TalkRemind_WPF.Models
{
    /// <summary>
    /// URL 바로가기. FileShortcut과 같은 모양(Path 대신 Url)이며, 서버(url_shortcuts)와 설정에 저장된다.
    /// </summary>
    public sealed class UrlShortcut : INotifyPropertyChanged
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";

        private object? _iconSource;

        /// <summary>
        /// Favicon (an ImageSource) loaded at runtime and kept out of JSON. Typed object so the model
        /// stays free of WPF types; an Image's Source binding takes it as is.
        /// </summary>
        [JsonIgnore]
        public object? IconSource
        {
            get => _iconSource;
            set
            {
                _iconSource = value;
                PropertyChanged?.Invoke(this, new(nameof(IconSource)));
            }
        }

        /// <summary>
        /// The name when given, else the URL's host ("https://www.example.com/a" gives
        /// "www.example.com"), else the trimmed URL.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                    return Name;
                var url = (Url ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(url))
                    return "URL";
                return Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrEmpty(uri.Host)
                    ? uri.Host : url;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
