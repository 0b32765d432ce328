using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RadialMenuApp.Services;

/// <summary>Shell icons for petal paths, kept in memory once loaded; sites get no icon.</summary>
public static class IconService
{
    private const uint ShgfiIcon = 0x100;
    private const uint ShgfiLargeIcon = 0x0;
    private const uint ShgfiSmallIcon = 0x1;
    private static readonly ConcurrentDictionary<(string Path, int Size), ImageSource> Icons = new();
    private static readonly ConcurrentDictionary<string, bool> Folders = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsWebUrl(string? path) =>
        Uri.TryCreate(path?.Trim(), UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public static ImageSource? GetMemoryIcon(string path, int size) =>
        Icons.TryGetValue((Key(path), size), out var icon) ? icon : null;

    public static bool IsCachedFolder(string path) => Folders.TryGetValue(Key(path), out var folder) && folder;

    public static void InvalidateIcon(string path)
    {
        foreach (var key in Icons.Keys.Where(key => key.Path == Key(path)))
            Icons.TryRemove(key, out _);
        Folders.TryRemove(Key(path), out _);
    }

    /// <summary>Loads the shell icon off the UI thread; the frozen bitmap can then be used anywhere.</summary>
    public static Task EnsureIconCachedAsync(string path, int size)
    {
        if (string.IsNullOrWhiteSpace(path) || IsWebUrl(path) || Icons.ContainsKey((Key(path), size)))
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            var key = Key(path);
            Folders[key] = Directory.Exists(path);
            var info = new ShFileInfo();
            var flags = ShgfiIcon | (size > 16 ? ShgfiLargeIcon : ShgfiSmallIcon);
            if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<ShFileInfo>(), flags) == IntPtr.Zero ||
                info.hIcon == IntPtr.Zero)
                return;
            try
            {
                var bitmap = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty,
                    BitmapSizeOptions.FromWidthAndHeight(size, size));
                bitmap.Freeze();
                Icons[(key, size)] = bitmap;
            }
            finally
            {
                DestroyIcon(info.hIcon);
            }
        });
    }

    private static string Key(string path) => path.Trim().ToLowerInvariant();

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShFileInfo
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SHGetFileInfo(string path, uint attributes, ref ShFileInfo info, uint size, uint flags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr icon);
}
