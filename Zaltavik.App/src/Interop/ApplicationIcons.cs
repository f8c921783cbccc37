using System.Collections.Concurrent;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace Zaltavik.App.Interop;

/// <summary>
/// An application's own icon, for labels that refer to one. A clipboard source is the clearest case: rather than
/// painting an illustrative badge, the label shows what was actually there, and that image is read from the
/// application itself.
/// </summary>
internal static class ApplicationIcons
{
    private static readonly ConcurrentDictionary<string, ImageSource?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The executable's icon, already frozen; <c>null</c> when that cannot be read.</summary>
    public static ImageSource? Get(string? executableName)
    {
        if (string.IsNullOrEmpty(executableName))
            return null;

        // Names compare case-insensitively, and failures are cached as null too, so an unreadable
        // executable is not retried.
        return Cache.GetOrAdd(executableName, name => Load(name));
    }

    private static ImageSource? Load(string executableName)
    {
        var path = ClipboardSourceResolver.PathOf(executableName);
        // An executable whose path cannot be resolved has no icon.
        if (path is null)
            return null;

        try
        {
            // The executable's own icon, which is the same one its taskbar button shows.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
            if (icon is null)
                return null;

            var frames = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Frozen so the cached image can be shared across threads.
            frames.Freeze();
            return frames;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }
}
