/*
 * Returns the shell's large icon for an existing file or folder as a frozen WPF image.
 * SHGetFileInfo yields an icon handle, and the bitmap is copied from that handle. The handle is
 * destroyed in finally whether or not the conversion succeeded, and any failure returns null.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TalkRemind_WPF.Services;

/// <summary>
/// 파일·폴더의 셸 아이콘(탐색기와 같은 32px 아이콘). 백그라운드 스레드에서 불리므로 결과는 Freeze한다.
/// </summary>
public static class ShortcutIconService
{
    /// <summary>Null for a blank or missing path, or when the shell gives no icon.</summary>
    public static ImageSource? GetIcon(string path)
    {
        path = (path ?? "").Trim();
        if (path.Length == 0 || (!File.Exists(path) && !Directory.Exists(path))) return null;
        var info = new SHFILEINFO();
        // A zero return means the call failed, and a successful call can still carry no icon
        // handle; both give null with no handle to destroy.
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_LARGEICON) == IntPtr.Zero
            || info.hIcon == IntPtr.Zero) return null;
        try
        {
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing makes the image usable from threads other than the one that created it.
            src.Freeze();
            return src;
        }
        catch { return null; }
        finally { DestroyIcon(info.hIcon); }
    }

    private const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0;

    /// <summary>
    /// The layout and fixed string lengths must match the native structure, because its size is
    /// passed to SHGetFileInfo through Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);
}
