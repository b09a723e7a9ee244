/*
 * A modal WPF viewer that shows one image from a list of URLs, loading each image from a local
 * cache file when one exists and from the web otherwise. Once an image has loaded, the first image
 * also sets the window's size and position, and every image is fitted to the scroll viewer.
 * Mouse-wheel zoom keeps the point under the cursor in place, and dragging pans the image when it
 * overflows the viewport. Save, Ctrl+C copy with a fading toast, and arrow-key navigation all act
 * on the current index, which load callbacks check so that late results are dropped. Window
 * geometry is kept in static fields when the window closes, so the next viewer opens where the
 * last one was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace TalkRemind_WPF.Views;

public partial class ImageViewerDialog : Window
{
    static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Tellator", "img-cache");

    const double ChromeH = 44;
    const double ToolbarH = 54;
    const double ShadowMargin = 20;

    const double DefaultWinW = 1000;
    const double DefaultWinH = 600;
    const double ZoomStep = 0.1;
    const double MaxZoom = 4.0;

    /// <summary>
    /// These are shared by every instance for the life of the process. NaN means no viewer has
    /// closed in the normal state yet, so the defaults and centring are used instead.
    /// </summary>
    static double _savedWidth  = double.NaN;
    static double _savedHeight = double.NaN;
    static double _savedLeft   = double.NaN;
    static double _savedTop    = double.NaN;

    /// <summary>
    /// This is the image size in device-independent units after fitting it to the viewport, taken
    /// at zoom 1.0. It stays 0 until the first fit, and the zoom and wheel code use that 0 to skip
    /// work.
    /// </summary>
    private double _baseImgW;
    private double _baseImgH;

    private string _url       = "";
    private string _cachePath = "";
    private string _fileName  = "";
    private double _zoom      = 1.0;

    private readonly IReadOnlyList<string> _urls;
    private int _index;

    private bool _windowPositioned;

    private bool _isPanning;
    private Point _panStart;
    private double _panStartH, _panStartV;

    private DispatcherTimer? _toastTimer;

    private ImageViewerDialog(IReadOnlyList<string> urls, int index)
    {
        InitializeComponent();
        KeyDown += OnKeyDown;

        _urls = urls;
        // Show rejects empty lists, so Count - 1 is at least 0 and the clamp has a valid range.
        _index = Math.Clamp(index, 0, urls.Count - 1);

        var navVis = urls.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        PrevBtn.Visibility = navVis;
        NextBtn.Visibility = navVis;

        // Loading waits for Loaded so that PresentationSource and the viewport sizes exist when
        // ApplySizeToImage reads them.
        Loaded += (_, _) => { SetCurrent(_index); LoadImage(); };
    }

    public static void Show(string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        Show(new[] { url }, 0);
    }

    public static void Show(IReadOnlyList<string> urls, int index)
    {
        if (urls == null || urls.Count == 0) return;
        var win    = new ImageViewerDialog(urls, index);
        var parent = Application.Current.MainWindow;
        if (parent != null && parent.IsLoaded && parent != win) win.Owner = parent;
        // The window stays invisible until ApplySizeToImage has sized and placed it, so the user
        // does not see it jump. ShowDialog blocks until the window closes.
        win.Opacity = 0;
        win.ShowDialog();
    }

    private void SetCurrent(int index)
    {
        _index = index;
        _url = _urls[index];
        // If the URL is not absolute, the previous name and cache path stay in place. LoadImage
        // then returns early for that URL.
        if (Uri.TryCreate(_url, UriKind.Absolute, out var uri))
        {
            // AbsolutePath excludes the query string, so the name comes from the path alone. The
            // cached file is named as CachedImage names it.
            _fileName  = Path.GetFileName(uri.AbsolutePath);
            _cachePath = Path.Combine(CacheDir, Behaviors.CachedImage.CacheFileName(uri));
            FileNameText.Text = _fileName;
        }
    }

    private void Navigate(int delta)
    {
        if (_urls.Count <= 1) return;
        // Adding Count before the modulo keeps the index from going negative, so moving back from
        // the start wraps to the end. For example, with 5 URLs, index 0 and delta -1, the result
        // is (0 - 1 + 5) % 5 = 4.
        var newIndex = (_index + delta + _urls.Count) % _urls.Count;
        if (newIndex == _index) return;
        SetCurrent(newIndex);
        LoadImage();
    }

    private void PrevBtn_Click(object sender, RoutedEventArgs e) => Navigate(-1);
    private void NextBtn_Click(object sender, RoutedEventArgs e) => Navigate(+1);

    private void LoadImage()
    {
        // Only http and https URLs are loaded. Anything else leaves the current image as it is.
        if (!Uri.TryCreate(_url, UriKind.Absolute, out var netUri)
            || (netUri.Scheme != Uri.UriSchemeHttp && netUri.Scheme != Uri.UriSchemeHttps))
            return;

        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole image during initialisation, so no stream or file handle is
            // held afterwards.
            bmp.CacheOption   = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;

            bmp.UriSource = File.Exists(_cachePath) ? new Uri(_cachePath) : netUri;

            // The index is captured here so that a download finishing after the user has moved to
            // another image does not replace the newer image.
            int loadIndex = _index;
            bmp.DownloadFailed += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (loadIndex != _index) return;
                    Opacity = 1;
                });
            };
            bmp.DownloadCompleted += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (loadIndex != _index) return;
                    bmp.Freeze();
                    BigImage.Source = bmp;
                    ApplySizeToImage(bmp);
                });
            };
            bmp.EndInit();

            BigImage.Source = bmp;

            // A cached local file loads synchronously, so DownloadCompleted may never fire. The
            // image is then frozen and sized here instead.
            if (!bmp.IsDownloading)
            {
                bmp.Freeze();
                ApplySizeToImage(bmp);
            }
        }
        catch
        {
            // 이미지 로드 실패 시 빈 창 유지
            Opacity = 1;
        }
    }

    private void ApplySizeToImage(BitmapSource bmp)
    {
        var src = PresentationSource.FromVisual(this);
        // TransformToDevice gives device pixels per logical unit, so dividing converts pixels to
        // layout units. At 150% scaling, for example, 3000 px becomes 2000 units.
        double physToLogX = src?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
        double physToLogY = src?.CompositionTarget?.TransformToDevice.M22 ?? 1.0;

        double imgW = bmp.PixelWidth  / physToLogX;
        double imgH = bmp.PixelHeight / physToLogY;

        DimText.Text = $"{bmp.PixelWidth} × {bmp.PixelHeight}";

        // Only the first loaded image sets the window geometry. Later images keep whatever size
        // the user has given the window.
        if (!_windowPositioned)
        {
            _windowPositioned = true;

            double screenW, screenH, screenL, screenT;
            if (Owner != null)
            {
                screenW = Owner.Width;  screenH = Owner.Height;
                screenL = Owner.Left;   screenT = Owner.Top;
            }
            else
            {
                var wa = SystemParameters.WorkArea;
                screenW = wa.Width;     screenH = wa.Height;
                screenL = wa.Left;      screenT = wa.Top;
            }

            double winW = double.IsNaN(_savedWidth)  ? DefaultWinW : _savedWidth;
            double winH = double.IsNaN(_savedHeight) ? DefaultWinH : _savedHeight;

            Width  = winW;
            Height = winH;

            if (!double.IsNaN(_savedLeft) && !double.IsNaN(_savedTop))
            {
                Left = _savedLeft;
                Top  = _savedTop;
            }
            else
            {
                Left = screenL + (screenW - winW) / 2;
                Top  = screenT + (screenH - winH) / 2;
            }
        }

        // The layout pass makes the viewport sizes reflect the new Width and Height before the fit
        // is computed.
        UpdateLayout();
        double vpW = ImageScrollViewer.ViewportWidth;
        double vpH = ImageScrollViewer.ViewportHeight;

        if (vpW > 0 && vpH > 0)
        {
            // The scale fits the whole image inside the viewport. A 1600×800 image in an 800×500
            // viewport gets min(0.5, 0.625) = 0.5, which gives a base size of 800×400.
            double fit = Math.Min(vpW / imgW, vpH / imgH);
            _baseImgW = imgW * fit;
            _baseImgH = imgH * fit;
        }

        _zoom = 1.0;
        ApplyZoom();
        ImageScrollViewer.ScrollToHome();
        Opacity = 1;
    }

    private void ApplyZoom()
    {
        if (_baseImgW <= 0) return;
        BigImage.Width  = _baseImgW * _zoom;
        BigImage.Height = _baseImgH * _zoom;
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (BigImage.Source == null || _baseImgW <= 0) return;

        double delta = e.Delta > 0 ? ZoomStep : -ZoomStep;
        // The lower bound stops the user zooming out below the size that fits the current
        // viewport.
        double newZoom = Math.Clamp(_zoom + delta, GetFitZoom(), MaxZoom);
        if (Math.Abs(newZoom - _zoom) < 0.001) return;

        Point center = e.GetPosition(ImageScrollViewer);

        double prevOffH = ImageScrollViewer.HorizontalOffset;
        double prevOffV = ImageScrollViewer.VerticalOffset;
        double ratio    = newZoom / _zoom;

        _zoom = newZoom;
        ApplyZoom();
        ImageScrollViewer.UpdateLayout();

        // The content point under the cursor is (offset + cursor) at the old scale. Multiplying by
        // the ratio moves it to the new scale, and subtracting the cursor keeps it under the
        // mouse. With offset 100, cursor 200 and ratio 1.1, the new offset is 300 × 1.1 − 200 =
        // 130.
        ImageScrollViewer.ScrollToHorizontalOffset(Math.Max(0, (prevOffH + center.X) * ratio - center.X));
        ImageScrollViewer.ScrollToVerticalOffset(Math.Max(0, (prevOffV + center.Y) * ratio - center.Y));

        e.Handled = true;
    }

    private bool CanPan() =>
        ImageScrollViewer.ExtentWidth  > ImageScrollViewer.ViewportWidth  + 0.5 ||
        ImageScrollViewer.ExtentHeight > ImageScrollViewer.ViewportHeight + 0.5;

    private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (!CanPan()) return;
        _panStart  = e.GetPosition(ImageScrollViewer);
        _panStartH = ImageScrollViewer.HorizontalOffset;
        _panStartV = ImageScrollViewer.VerticalOffset;
        _isPanning = true;
        // Capturing the mouse keeps move and button-up events arriving even when the pointer
        // leaves the image during a drag.
        BigImage.CaptureMouse();
        BigImage.Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    private void Image_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning) return;
        var pos = e.GetPosition(ImageScrollViewer);
        // The offset moves opposite to the drag, so the content follows the mouse. Dragging 50
        // units right lowers the horizontal offset by 50.
        ImageScrollViewer.ScrollToHorizontalOffset(_panStartH - (pos.X - _panStart.X));
        ImageScrollViewer.ScrollToVerticalOffset(_panStartV   - (pos.Y - _panStart.Y));
    }

    private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        BigImage.ReleaseMouseCapture();
        BigImage.Cursor = Cursors.Arrow;
        e.Handled = true;
    }

    private double GetFitZoom()
    {
        if (_baseImgW <= 0 || _baseImgH <= 0) return 1.0;
        double vpW = ImageScrollViewer.ViewportWidth;
        double vpH = ImageScrollViewer.ViewportHeight;
        if (vpW <= 0 || vpH <= 0) return 1.0;
        // The base size already fits the viewport, so this is usually 1.0. It drops below 1 only
        // after the viewport shrinks: a base width of 800 in a 600-wide viewport gives 0.75.
        return Math.Min(1.0, Math.Min(vpW / _baseImgW, vpH / _baseImgH));
    }

    private async void SaveBtn_Click(object sender, RoutedEventArgs e)
    {
        var ext = Path.GetExtension(_fileName).TrimStart('.').ToLowerInvariant();
        // With no extension in the URL path, the save falls back to the PNG filter and default
        // extension.
        if (string.IsNullOrEmpty(ext)) ext = "png";
        string filter = ext switch
        {
            "jpg" or "jpeg" => "JPEG 이미지|*.jpg;*.jpeg|모든 파일|*.*",
            "png"           => "PNG 이미지|*.png|모든 파일|*.*",
            "webp"          => "WebP 이미지|*.webp|모든 파일|*.*",
            "gif"           => "GIF 이미지|*.gif|모든 파일|*.*",
            _               => "이미지|*.*",
        };

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = _fileName,
            Filter   = filter,
            DefaultExt = ext,
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The cached copy is saved when it exists. Otherwise the file is fetched again from
            // the URL. Any failure in either path is reported in an alert.
            if (File.Exists(_cachePath))
            {
                File.Copy(_cachePath, dlg.FileName, overwrite: true);
            }
            else
            {
                using var http = new HttpClient();
                var bytes = await http.GetByteArrayAsync(_url);
                await File.WriteAllBytesAsync(dlg.FileName, bytes);
            }
        }
        catch (Exception ex)
        {
            ConfirmDialog.Alert("오류", "저장 실패: " + ex.Message, "확인", "IconTriangleAlert");
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        RootGrid.Margin = WindowState == WindowState.Maximized
            ? new Thickness(7)
            : new Thickness(0);
    }

    private void Window_StateChanged(object sender, EventArgs e) { }

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    private void MaxRestoreBtn_Click(object sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            e.Handled = true;
        }
        else if (e.Key == Key.Left)
        {
            Navigate(-1);
            e.Handled = true;
        }
        else if (e.Key == Key.Right)
        {
            Navigate(+1);
            e.Handled = true;
        }
        else if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            CopyImageToClipboard();
            e.Handled = true;
        }
    }

    private void CopyImageToClipboard()
    {
        var source = BigImage.Source;
        // Nothing is copied until the bitmap has finished downloading.
        if (source is not System.Windows.Media.Imaging.BitmapSource bmp || bmp.IsDownloading) return;
        ShowToast("복사되었습니다");
        // The toast appears at once, while the encode and clipboard write run later at background
        // priority. If they fail, a second toast replaces the first.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                var data = new DataObject();
                data.SetImage(bmp);
                using var stream = new MemoryStream();
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                encoder.Save(stream);
                // The clipboard gets both the standard bitmap format and a PNG stream, so programs
                // that read either one can paste. Passing true keeps the data on the clipboard
                // after the application exits.
                data.SetData("PNG", stream);
                System.Windows.Clipboard.SetDataObject(data, true);
            }
            catch { ShowToast("복사에 실패했습니다"); }
        }));
    }

    private void ShowToast(string text)
    {
        CopyToastText.Text = text;
        // Clearing the running fade animation lets the local Opacity of 1 take effect again.
        CopyToast.BeginAnimation(OpacityProperty, null);
        CopyToast.Opacity = 1;
        if (_toastTimer == null) _toastTimer = new System.Windows.Threading.DispatcherTimer();
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(1.4);
        // Removing the handler before adding it keeps one Tick subscription, however many toasts
        // are shown.
        _toastTimer.Tick -= ToastTick;
        _toastTimer.Tick += ToastTick;
        _toastTimer.Start();
    }

    private void ToastTick(object? sender, EventArgs e)
    {
        _toastTimer?.Stop();
        // The toast fades from its current opacity to 0 over 400 ms.
        CopyToast.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, new Duration(TimeSpan.FromMilliseconds(400))));
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // Geometry is saved only in the normal state, so maximized or minimized bounds do not
        // become the next viewer's size.
        if (WindowState == WindowState.Normal)
        {
            _savedWidth  = Width;
            _savedHeight = Height;
            _savedLeft   = Left;
            _savedTop    = Top;
        }
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
