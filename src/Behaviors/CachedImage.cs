/*
 * Attached properties that show an image from a URL, either as an Image's Source or as a Border's
 * background, keeping one copy of each download in a per-user folder under local application data.
 * Both handlers first clear the old picture and build the cache path from the URL. If the file is
 * missing they download it, then decode it on a worker thread at a fixed width. After each await
 * they check that the control still holds the same URL, so a slow result for an old URL never
 * replaces a newer one. The Image handler also drives the bound MemoMessage's IsImageLoading flag.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalkRemind_WPF.Models;

namespace TalkRemind_WPF.Behaviors
{
    public static class CachedImage
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached(
                "Source", typeof(string), typeof(CachedImage),
                new PropertyMetadata(null, OnSourceChanged));

        public static string GetSource(Image img)
            => (string)img.GetValue(SourceProperty);

        public static void SetSource(Image img, string v)
            => img.SetValue(SourceProperty, v);

        public static readonly DependencyProperty BorderSourceProperty =
            DependencyProperty.RegisterAttached(
                "BorderSource", typeof(string), typeof(CachedImage),
                new PropertyMetadata(null, OnBorderSourceChanged));

        public static string GetBorderSource(Border b)
            => (string)b.GetValue(BorderSourceProperty);

        public static void SetBorderSource(Border b, string v)
            => b.SetValue(BorderSourceProperty, v);

        /// <summary>
        /// Clears the background before anything else, so the old picture disappears at once; an
        /// empty URL or any failure in the try leaves it empty.
        /// </summary>
        private static async void OnBorderSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border) return;
            var url = e.NewValue as string;
            border.Background = null;
            if (string.IsNullOrEmpty(url)) return;

            try
            {
                Directory.CreateDirectory(CacheDir);
                var cachePath = Path.Combine(CacheDir, CacheFileName(new Uri(url)));
                if (!File.Exists(cachePath))
                {
                    var bytes = await _http.GetByteArrayAsync(url);
                    // A GUID in the temp name keeps two downloads of the same URL from writing one
                    // file. The move refuses to overwrite, so the first one to finish stays, and
                    // the other deletes its temp copy.
                    var tmp = $"{cachePath}.{Guid.NewGuid():N}.tmp";
                    await File.WriteAllBytesAsync(tmp, bytes);
                    try { File.Move(tmp, cachePath, overwrite: false); }
                    catch (IOException) { File.Delete(tmp); }
                }

                // The property may have been set to another URL during the download; this check
                // and the one after decoding drop stale results.
                if (GetBorderSource(border) != url) return;

                var bitmap = await Task.Run(() => Decode(cachePath));
                if (GetBorderSource(border) != url) return;

                var brush = new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
                brush.Freeze();
                border.Background = brush;
            }
            catch { }
        }

        /// <summary>
        /// The cached file's name: a hash of the URL without its query, so two URLs that only end
        /// in the same name get separate files, and a link signed again reuses its file. The
        /// extension is kept. ImageViewerDialog looks up the same folder by this name.
        /// </summary>
        internal static string CacheFileName(Uri uri)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uri.GetLeftPart(UriPartial.Path))))
               + Path.GetExtension(uri.AbsolutePath);

        private static readonly HttpClient _http = new();
        /// <summary>
        /// Only the width is given, so the height scales with it: a 2240×1680 file decodes to
        /// 560×420.
        /// </summary>
        const int DecodeWidth = 560;
        private static readonly string CacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Tellator", "img-cache");

        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Image img) return;
            // The message is read from DataContext before any await, so the flag updates go to the
            // message that was bound when loading began.
            var msg = img.DataContext as MemoMessage;
            var url = e.NewValue as string;

            img.Source = null;
            if (string.IsNullOrEmpty(url))
            {
                if (msg != null) msg.IsImageLoading = false;
                return;
            }
            // Raised before the download and cleared on success, on empty input and in the catch.
            // It stays raised when the handler returns early because the URL changed, leaving the
            // newer call to set it.
            if (msg != null) msg.IsImageLoading = true;

            try
            {
                Directory.CreateDirectory(CacheDir);
                var cachePath = Path.Combine(CacheDir, CacheFileName(new Uri(url)));
                if (!File.Exists(cachePath))
                {
                    var bytes = await _http.GetByteArrayAsync(url);
                    var tmp = $"{cachePath}.{Guid.NewGuid():N}.tmp";
                    await File.WriteAllBytesAsync(tmp, bytes);
                    try { File.Move(tmp, cachePath, overwrite: false); }
                    catch (IOException) { File.Delete(tmp); }
                }

                if (GetSource(img) != url) return; // control reused mid-flight
                var bitmap = await Task.Run(() => Decode(cachePath));
                if (GetSource(img) != url) return;

                img.Source = bitmap;
                if (msg != null) msg.IsImageLoading = false;
            }
            catch
            {
                if (msg != null) msg.IsImageLoading = false;
            }
        }

        private static BitmapImage Decode(string path)
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the bitmap no longer needs the file.
            // Freeze is needed because the bitmap is built on a worker thread and then used on the
            // UI thread.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bi.DecodePixelWidth = DecodeWidth;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
    }
}
