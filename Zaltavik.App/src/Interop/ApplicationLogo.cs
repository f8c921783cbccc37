using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace Zaltavik.App.Interop;

/// <summary>
/// The application's own mark, for surfaces that show what the tool is rather than what it refers to, such as a
/// shared page connecting the reader to the machine that shared it.
///
/// The source is the icon the app already ships, not a second drawing, so it cannot drift from the icon, and it
/// can be served as a file to a browser.
/// </summary>
internal static class ApplicationLogo
{
    private static readonly Lazy<IReadOnlyList<BitmapFrame>> Frames = new(LoadFrames);
    private static readonly ConcurrentDictionary<int, byte[]> PngCache = new();

    /// <summary>The icon frame that best fits a size, for use inside a window.</summary>
    public static BitmapSource? GetFrame(int size)
    {
        // The smallest frame that is at least the requested size; the largest otherwise.
        return Frames.Value
            .OrderBy(f => f.PixelWidth < size ? int.MaxValue / 2 + (size - f.PixelWidth) : f.PixelWidth - size)
            .FirstOrDefault();
    }

    /// <summary>A PNG of the mark, for a surface that loads images over HTTP.</summary>
    public static byte[]? GetPng(int size)
    {
        // One PNG per size is cached, including a failed null, so each size is encoded at most
        // once.
        return PngCache.GetOrAdd(size, s =>
        {
            var frame = GetFrame(s);
            // No frames loaded means there is no logo, and the server answers 404.
            if (frame is null)
                return null;

            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(frame));

                using var stream = new MemoryStream();
                encoder.Save(stream);
                return stream.ToArray();
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException)
            {
                return null;
            }
        });
    }

    private static IReadOnlyList<BitmapFrame> LoadFrames()
    {
        try
        {
            var icon = new IconBitmapDecoder(
                new Uri("pack://application:,,,/Assets/zaltavik.ico"),
                System.Windows.Media.Imaging.BitmapCreateOptions.None,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

            return icon.Frames.ToArray();
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or UriFormatException)
        {
            // Rendering with no image is a cosmetic loss, and the callers handle the missing frame.
            return Array.Empty<BitmapFrame>();
        }
    }
}
