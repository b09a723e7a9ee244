/*
 * Reads the colour of any on-screen pixel, either directly or through an interactive picker.
 * PickAsync shows a borderless, almost-transparent topmost window over the whole virtual screen.
 * On every render frame, that window polls the mouse buttons and Esc with GetAsyncKeyState and
 * redraws a magnifier from a 15x15 screen capture around the cursor. Finish runs once; it unhooks
 * the frame handler, restores the cursor, releases the capture objects, completes the task and
 * closes the window. IsPicking is a static flag shared with the rest of the app; Run raises it,
 * and Finish lowers it, or lowers it only after Esc is released.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace TalkRemind_WPF.Services
{
    /// <summary>
    /// 화면 임의 위치 색상 추출:
    /// 전체 화면 오버레이로 커서를 잡고 커서 옆에 확대 돋보기를 함께 보여준다.
    /// 조작: 마우스 왼쪽 버튼 클릭=추출, 오른쪽 버튼 클릭 또는 Esc=취소.
    /// </summary>
    public static class ScreenColorPicker
    {
        /// <summary>
        /// These are Win32 virtual-key codes passed to GetAsyncKeyState.
        /// </summary>
        private const int VK_LBUTTON = 0x01;
        private const int VK_RBUTTON = 0x02;
        private const int VK_ESCAPE = 0x1B;

        /// <summary>"IconPipette" 지오메트리 리소스로 만든 스포이트 커서(32px, 캐시).</summary>
        private static Cursor? _pipetteCursor;

        [DllImport("gdi32.dll")]
        private static extern uint GetPixel(IntPtr hdc, int x, int y);

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The high bit of the returned short is set while the key or button is physically down at
        /// the moment of the call.
        /// </summary>
        private static bool Down(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

        /// <summary>스크린 픽셀 단일 읽기.</summary>
        public static Color GetScreenPixel(int x, int y)
        {
            // A null window handle gives the DC of the whole screen, so x and y are physical
            // screen pixels; the DC is released straight after the single read.
            IntPtr hdc = GetDC(IntPtr.Zero);
            uint cr = GetPixel(hdc, x, y);
            ReleaseDC(IntPtr.Zero, hdc);
            // GetPixel returns a COLORREF laid out as 0x00BBGGRR, so red is the low byte and blue
            // is the third byte.
            return Color.FromRgb((byte)(cr & 0xFF), (byte)((cr >> 8) & 0xFF), (byte)((cr >> 16) & 0xFF));
        }

        /// <summary>스포이트 색상 추출 중인지 — hover 하이라이트를 잠시 꺼서 샘플을 오염시키지 않기 위해.</summary>
        public static bool IsPicking { get; private set; }

        /// <summary>
        /// 스포이트 모드 진입 → 클릭된 픽셀의 색을 반환(취소 시 null).
        /// 왼쪽 버튼 누름→뗌=추출(누름 시점의 색), 오른쪽 버튼 누름→뗌 또는 Esc=취소.
        /// </summary>
        public static Task<Color?> PickAsync(Window owner) => new PickerOverlay(owner).Run();

        /// <summary>
        /// The cursor is built once and cached; if building fails, the Cross fallback is cached too
        /// and is not retried.
        /// </summary>
        private static Cursor PipetteCursor => _pipetteCursor ??= BuildPipetteCursor();

        private static Cursor BuildPipetteCursor()
        {
            try
            {
                // A missing resource, or a resource that is not a Geometry, falls back to the
                // standard cross cursor.
                if (Application.Current?.TryFindResource("IconPipette") is not Geometry src) return Cursors.Cross;

                // The transform is set on a copy, so the shared application resource is left
                // untouched.
                Geometry g = src.Clone();
                var ts = new TransformGroup();
                // Maps a 24-unit design onto 22 units and shifts it by 2, leaving a margin so the
                // 3.2-wide halo is not clipped. For example, point 0 maps to 2, and point 24 maps
                // to 22 + 2 = 24, inside the 32-pixel bitmap.
                ts.Children.Add(new ScaleTransform(22.0 / 24.0, 22.0 / 24.0));
                ts.Children.Add(new TranslateTransform(2d, 2d));
                g.Transform = ts;
                const int size = 32;

                var dv = new DrawingVisual();
                using (DrawingContext cx = dv.RenderOpen())
                {
                    var halo = new Pen(System.Windows.Media.Brushes.Black, 3.2)
                        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    var body = new Pen(System.Windows.Media.Brushes.White, 1.6)
                        { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    cx.DrawGeometry(null, halo, g); // 검정 외곽선: 밝은 배경에서도 보인다
                    cx.DrawGeometry(null, body, g); // 흰 안쪽 선: 어두운 배경에서도 보인다
                }
                // At 96 DPI one drawing unit is one pixel, so the 32-unit area renders as 32x32
                // pixels.
                var rtb = new RenderTargetBitmap(size, size, 96.0, 96.0, PixelFormats.Pbgra32);
                rtb.Render(dv);
                // The buffer holds 32 rows of 128 bytes (32 pixels x 4 bytes), 4096 bytes in all,
                // copied in top-down order.
                var px = new byte[size * 4 * size];
                rtb.CopyPixels(px, size * 4, 0);
                // 핫스팟(펜촉)
                return CursorFromBgra(px, size, size, 4, 22);
            }
            catch
            {
                // Any exception while building the bitmap or the cursor also yields the cross
                // cursor.
                return Cursors.Cross;
            }
        }

        /// <summary>top-down BGRA 픽셀을 32비트 .cur로 만들어 커서를 생성 — 핫스팟은 지정한 좌표.</summary>
        private static Cursor CursorFromBgra(byte[] topDownBgra, int w, int h, int hotX, int hotY)
        {
            int stride = w * 4;
            // For w = 32 this is ((32 + 31) / 32) * 4 = 4 bytes per mask row.
            int andStride = ((w + 31) / 32) * 4; // 1bpp AND 마스크 행 바이트 수(4바이트 정렬)
            // The total is the 40-byte BITMAPINFOHEADER plus the colour rows plus the mask rows;
            // for 32x32 that is 40 + 4096 + 128 = 4264 bytes.
            int dibSize = 40 + stride * h + andStride * h;
            var ms = new MemoryStream();
            using (var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII, leaveOpen: true))
            {
                bw.Write((short)0); bw.Write((short)2); bw.Write((short)1); // ICONDIR(CUR)
                // In a directory entry, a width or height byte of 0 stands for 256.
                bw.Write((byte)(w >= 256 ? 0 : w)); bw.Write((byte)(h >= 256 ? 0 : h));
                bw.Write((byte)0); bw.Write((byte)0);
                // In a cursor entry, the hotspot occupies the fields that hold planes and bit
                // count in an icon entry.
                bw.Write((short)hotX); bw.Write((short)hotY);
                bw.Write(dibSize); bw.Write(22); // DIB는 파일 6+16=22바이트 오프셋
                bw.Write(40); bw.Write(w); bw.Write(h * 2); // 헤더 40, biHeight = 이미지+AND 마스크
                bw.Write((short)1); bw.Write((short)32); // planes, 32bpp(알파) — 마스크는 비워 둠
                // The remaining six header fields (compression, image size, resolutions, colours
                // used, colours important) are zero.
                bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
                for (int row = h - 1; row >= 0; row--) bw.Write(topDownBgra, row * stride, stride); // BMP는 바텀업
                for (int i = 0; i < andStride * h; i++) bw.Write((byte)0); // 전부 불투명
            }
            // The stream is left open by the writer and rewound so the Cursor constructor reads
            // the file from its first byte.
            ms.Position = 0;
            return new Cursor(ms);
        }

        /// <summary>
        /// 가상 스크린 전체를 덮는 캡처 오버레이 + 커서 옆 확대 돋보기.
        /// - 커서는 Mouse.OverrideCursor로 스포이트 커서를 지정.
        /// - IsPicking/Mouse.OverrideCursor/핸들러 해제는 전부 Finish에서.
        /// </summary>
        private sealed class PickerOverlay : Window
        {
            /// <summary>
            /// An odd size gives a true centre pixel at index 7, and 150 / 15 makes each sampled
            /// pixel a 10x10 cell.
            /// </summary>
            private const int SampleSize = 15;
            private const int LoupeDisplay = 150;

            /// <summary>
            /// This Graphics draws into _sample; it is created in the constructor and disposed in
            /// Finish.
            /// </summary>
            private readonly System.Drawing.Graphics _sampleG;
            /// <summary>
            /// Bgra32 matches the in-memory byte order of GDI+ Format32bppArgb, so locked bits are
            /// copied without conversion.
            /// </summary>
            private readonly WriteableBitmap _loupeBmp = new(SampleSize, SampleSize, 96, 96, PixelFormats.Bgra32, null);
            private readonly System.Drawing.Bitmap _sample = new(SampleSize, SampleSize, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            private readonly Canvas _root = new();
            private readonly Border _loupeBox;
            private readonly Image _loupeImg;
            private readonly Border _swatch;
            private readonly TextBlock _hexText;
            private readonly TranslateTransform _loupeXform = new();
            /// <summary>
            /// This task is completed only in Finish, with null for any cancel.
            /// </summary>
            private readonly TaskCompletionSource<Color?> _tcs = new();
            private bool _armed; // 진입 시 눌려 있던 버튼이 모두 떼지기 전에는 클릭을 무시
            private bool _finished; // Finish 멱등(중복 완료 방지)
            // 추출/취소는 누름→뗌 쌍이 완성된 뒤에만 확정 — 왼쪽=추출(누름 시점의 색), 오른쪽=취소.
            private bool _lHeld, _rHeld;
            /// <summary>
            /// This is the colour under the cursor when the left button went down; it is returned
            /// on release even if the cursor has moved.
            /// </summary>
            private Color _downColor;

            public PickerOverlay(Window owner)
            {
                Owner = owner;
                WindowStyle = WindowStyle.None;
                ResizeMode = ResizeMode.NoResize;
                AllowsTransparency = true;
                // 완전 투명은 WPF 히트테스트가 무시해 클릭이 아래 창으로 새므로 알파 1로 히트 유지.
                Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                Topmost = true;
                ShowInTaskbar = false;
                Cursor = PipetteCursor;

                // 멀티 모니터: 가상 스크린 전체를 덮는다.
                Left = SystemParameters.VirtualScreenLeft;
                Top = SystemParameters.VirtualScreenTop;
                // SystemParameters reports the virtual screen in device-independent units, which
                // are the units Window placement uses.
                Width = SystemParameters.VirtualScreenWidth;
                Height = SystemParameters.VirtualScreenHeight;

                // Field initializers run before this body, so _sample already exists here.
                _sampleG = System.Drawing.Graphics.FromImage(_sample);
                _loupeImg = new Image { Width = LoupeDisplay, Height = LoupeDisplay, Source = _loupeBmp };
                // Nearest-neighbour scaling with aliased edges shows each sampled pixel as a hard
                // square instead of a blur.
                RenderOptions.SetBitmapScalingMode(_loupeImg, BitmapScalingMode.NearestNeighbor);
                RenderOptions.SetEdgeMode(_loupeImg, EdgeMode.Aliased);

                // 커서가 가리키는 중심 픽셀 테두리(검은 굵은 선 + 흰 안쪽 선). 셀 크기 = 표시 크기 / 샘플 크기.
                double cell = LoupeDisplay / (double)SampleSize;
                double hl = cell * 7 - 0.5; // 중심 셀이 확대 이미지에서 위치한 좌상단
                var centerBlack = new Rectangle { Width = cell + 3, Height = cell + 3,
                    Stroke = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)), StrokeThickness = 3,
                    Fill = Brushes.Transparent };
                // With cell = 10, hl = 69.5; the 13x13 black frame starts at 68.5 and the 11x11
                // white frame at 69.5, so both surround the 10x10 centre cell that begins at 70.
                Canvas.SetLeft(centerBlack, hl - 1); Canvas.SetTop(centerBlack, hl - 1);
                var centerWhite = new Rectangle { Width = cell + 1, Height = cell + 1,
                    Stroke = Brushes.White, StrokeThickness = 1.5, Fill = Brushes.Transparent };
                Canvas.SetLeft(centerWhite, hl); Canvas.SetTop(centerWhite, hl);
                var imgCanvas = new Canvas { Width = LoupeDisplay, Height = LoupeDisplay };
                imgCanvas.Children.Add(_loupeImg);
                imgCanvas.Children.Add(centerBlack);
                imgCanvas.Children.Add(centerWhite);
                imgCanvas.Clip = TopRoundedRect(LoupeDisplay, LoupeDisplay, 6); // 카드 상단 모서리에 맞춘 윗끝 라운드 클립

                // Theme brushes are used when the application defines them; otherwise the literal
                // colours apply.
                Brush primary = ResBrush("PrimaryBrush", new SolidColorBrush(Color.FromRgb(59, 130, 246)));
                Brush line = ResBrush("LineBrush", new SolidColorBrush(Color.FromRgb(226, 232, 240)));
                Brush textBrush = ResBrush("TextBrush", Brushes.White);
                Color panelColor = (Application.Current?.TryFindResource("PanelBrush") as SolidColorBrush)?.Color ?? Color.FromRgb(24, 24, 27);
                // The loupe keeps the panel colour but uses alpha 242, so the card is almost
                // opaque.
                var bg = new SolidColorBrush(Color.FromArgb(242, panelColor.R, panelColor.G, panelColor.B));

                _swatch = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 8, 0), BorderBrush = line, BorderThickness = new Thickness(1) };
                _hexText = new TextBlock { Foreground = textBrush, FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Text = "#------" };
                var info = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(10, 6, 10, 6) };
                info.Children.Add(_swatch);
                info.Children.Add(_hexText);

                var stack = new StackPanel();
                stack.Children.Add(imgCanvas);
                stack.Children.Add(new Border { Child = info });

                // The loupe ignores hit testing so clicks reach the overlay; it is positioned
                // through _loupeXform, which UpdateLoupe rewrites each frame.
                _loupeBox = new Border
                {
                    BorderBrush = primary, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8),
                    Background = bg, Child = stack, IsHitTestVisible = false, RenderTransform = _loupeXform,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 16, ShadowDepth = 0, Opacity = 0.5, Color = Colors.Black
                    }
                };
                // The canvas also needs a non-zero alpha to take hit tests over its whole area.
                _root.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
                _root.Children.Add(_loupeBox);
                Content = _root;
            }

            /// <summary>
            /// Activate follows Show so the overlay takes focus. The loupe is drawn once before the
            /// first frame, and the frame handler is hooked last. The returned task completes when
            /// Finish runs.
            /// </summary>
            public Task<Color?> Run()
            {
                Show();
                Activate();
                Mouse.OverrideCursor = PipetteCursor;
                IsPicking = true;
                _armed = false;
                UpdateLoupe();
                System.Windows.Media.CompositionTarget.Rendering += OnTick;
                return _tcs.Task;
            }

            /// <summary>
            /// Esc is checked first and cancels at once. Until both buttons have been seen up,
            /// input is ignored; for example, a left button still held from the click that opened
            /// the picker does not pick. Right takes precedence: pressing it, even while left is
            /// held, cancels on its release. A left press captures the colour, and its release
            /// finishes with that colour. While any button is down, the loupe is not redrawn.
            /// </summary>
            private void OnTick(object? sender, EventArgs e)
            {
                if (_finished) return;
                if (Down(VK_ESCAPE)) { Finish(null, escCancel: true); return; }
                bool lDown = Down(VK_LBUTTON), rDown = Down(VK_RBUTTON);
                if (!_armed)
                {
                    if (!lDown && !rDown) _armed = true; // 진입 시 눌려 있던 버튼이 떼지는 순간부터 받음
                    UpdateLoupe();
                    return;
                }
                // 오른쪽=취소(뗄 때 확정), 왼쪽=추출 — 색은 누름 시점에 캡처해 뗄 때 확정.
                if (_rHeld) { if (!rDown) Finish(null); return; }
                if (rDown) { _rHeld = true; return; }
                if (_lHeld) { if (!lDown) Finish(_downColor); return; }
                if (lDown)
                {
                    _downColor = GetScreenPixel(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
                    _lHeld = true;
                    return;
                }
                UpdateLoupe();
            }

            private void Finish(Color? color, bool escCancel = false)
            {
                // Frames can still arrive after completion, so this flag makes repeated calls
                // harmless. The handler is removed before the capture objects are disposed, so no
                // later UpdateLoupe can use them.
                if (_finished) return;
                _finished = true;
                System.Windows.Media.CompositionTarget.Rendering -= OnTick;
                Mouse.OverrideCursor = null;
                _sampleG.Dispose();
                _sample.Dispose();
                _tcs.TrySetResult(color);
                Close();
                // Esc 취소: Esc를 뗄 때까지 IsPicking을 유지한 뒤 내린다.
                if (escCancel) WatchEscRelease(); else IsPicking = false;
            }

            /// <summary>
            /// Polls every 16 ms at Send priority, then clears IsPicking and stops itself once Esc
            /// is up.
            /// </summary>
            private static void WatchEscRelease()
            {
                var t = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Send)
                    { Interval = TimeSpan.FromMilliseconds(16) };
                t.Tick += (_, _) => { if (!Down(VK_ESCAPE)) { t.Stop(); IsPicking = false; } };
                t.Start();
            }

            /// <summary>
            /// 커서 주변 15x15 캡처로 돋보기 갱신, 커서 아래 픽셀 색 표시,
            /// 돋보기를 커서 옆(화면 가장자리에서는 반대쪽)에 배치.
            /// </summary>
            private void UpdateLoupe()
            {
                // This cursor position is in physical screen pixels and feeds both the capture and
                // the single-pixel read.
                var pos = System.Windows.Forms.Cursor.Position;
                try
                {
                    // The capture starts 7 pixels up and left so the cursor pixel lands at index
                    // 7. For example, a cursor at (100, 200) copies (93, 193) through (107, 207).
                    _sampleG.CopyFromScreen(pos.X - SampleSize / 2, pos.Y - SampleSize / 2, 0, 0,
                        new System.Drawing.Size(SampleSize, SampleSize));
                    var data = _sample.LockBits(new System.Drawing.Rectangle(0, 0, SampleSize, SampleSize),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    // The source buffer size is stride x 15 rows, which is 60 x 15 for 4-byte
                    // pixels.
                    _loupeBmp.WritePixels(new Int32Rect(0, 0, SampleSize, SampleSize), data.Scan0, data.Stride * SampleSize, data.Stride);
                    _sample.UnlockBits(data);
                }
                catch { /* 샘플 실패는 돋보기 표시만 건너뜀 */ }
                // The swatch and hex text come from GetPixel, so they still update when the
                // capture above failed.
                Color c = GetScreenPixel(pos.X, pos.Y);
                _swatch.Background = new SolidColorBrush(c);
                _hexText.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";

                Point p;
                // If conversion to window coordinates throws, the loupe is placed relative to the
                // window centre.
                try { p = PointFromScreen(new Point(pos.X, pos.Y)); }
                catch { p = new Point(Width / 2, Height / 2); }
                // 돋보기 크기는 직전 측정값 사용(측정 전에는 예상값).
                double lw = _loupeBox.ActualWidth > 0 ? _loupeBox.ActualWidth : LoupeDisplay + 4;
                double lh = _loupeBox.ActualHeight > 0 ? _loupeBox.ActualHeight : LoupeDisplay + 40;
                const double gap = 22;
                double tx = p.X + gap, ty = p.Y + gap;
                // The loupe flips to the cursor's left or top when it would overflow. For example,
                // with Width 1920, p.X 1800 and lw 154, tx = 1822 overflows, so tx becomes 1800 -
                // 154 - 22 = 1624.
                if (tx + lw > Width) tx = p.X - lw - gap;
                if (ty + lh > Height) ty = p.Y - lh - gap;
                _loupeXform.X = tx;
                _loupeXform.Y = ty;
            }

            /// <summary>
            /// The key is looked up in application resources, and fallback is used when it is
            /// absent or not a Brush.
            /// </summary>
            private static Brush ResBrush(string key, Brush fallback) =>
                Application.Current?.TryFindResource(key) as Brush ?? fallback;

            /// <summary>상단 모서리만 둥근 지오메트리(돋보기 이미지를 카드 라운드에 맞춰 클립).</summary>
            private static Geometry TopRoundedRect(double w, double h, double r)
            {
                // The figure starts at (0, r), arcs to (r, 0), runs along the top, arcs down to
                // (w, r), then takes square corners to the bottom and closes. It is frozen before
                // it is returned.
                var g = new StreamGeometry();
                using (StreamGeometryContext c = g.Open())
                {
                    c.BeginFigure(new Point(0, r), isFilled: true, isClosed: true);
                    c.ArcTo(new Point(r, 0), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                    c.LineTo(new Point(w - r, 0), true, false);
                    c.ArcTo(new Point(w, r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
                    c.LineTo(new Point(w, h), true, false);
                    c.LineTo(new Point(0, h), true, false);
                }
                g.Freeze();
                return g;
            }
        }
    }
}
