using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zaltavik.App.Interop;

/// <summary>
/// Reads the icon of an executable by its full path.
/// </summary>
internal static class AppIconLoader
{
    /// <summary>The executable's icon, already frozen; <c>null</c> when that cannot be read.</summary>
    public static ImageSource? Load(string executablePath)
    {
        try
        {
            // Reading the icon of a missing or unreadable file throws, and those failures map to
            // null.
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(executablePath);
            if (icon is null)
                return null;

            var bitmap = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing lets the image be used from threads other than the one that created it.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }
}
