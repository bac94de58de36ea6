using System.Collections.Concurrent;
using System.IO;
using Bridge.Kit.Storage;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Bridge.Desktop;

/// <summary>
/// Icons for executables, as data: URLs. A data: URL makes no network request at all.
/// </summary>
internal static class IconCache
{
    /// <summary>
    /// Keys ignore case because Windows paths do, so C:\A.exe and c:\a.exe share one entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>data: URL, or null while it's still being read from disk.</summary>
    public static string? ForFile(string path)
    {
        if (Cache.TryGetValue(path, out var done)) return done;
        // A null entry also stays there if the load fails, so a failed icon is never retried and
        // stays null.
        Cache[path] = null; // claim it before going async, so a second request doesn't also start a read
        // Started without awaiting; the caller gets the URL on a later call once Load has stored
        // it.
        _ = Load(path);
        return null;
    }

    static async Task Load(string path)
    {
        try
        {
            var file = await StorageFile.GetFileFromPathAsync(path);
            // 64 is the requested size; ToPng may still shrink the result to at most 128 on its
            // longest side.
            using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, 64, ThumbnailOptions.UseCurrentScale);
            Cache[path] = await ToPng(thumb);
        }
        catch (Exception e)
        {
            Log.Warn($"icon for {Path.GetFileName(path)}: {e.Message}");
        }
    }

    /// WinRT doesn't expose a bitmap's raw bytes, so it goes through an encoder and reads the
    /// result back out.
    public static async Task<string> ToPng(IRandomAccessStream stream, uint maxSize = 128)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        using var png = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png);
        encoder.SetSoftwareBitmap(bitmap);
        // Only ever scales down. A 256×128 bitmap gives scale 0.5 and a 128×64 PNG; a 48×48 one
        // stays as it is.
        double scale = Math.Min(1, (double)maxSize / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        if (scale < 1)
        {
            encoder.BitmapTransform.ScaledWidth = (uint)(bitmap.PixelWidth * scale);
            encoder.BitmapTransform.ScaledHeight = (uint)(bitmap.PixelHeight * scale);
            encoder.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant;
        }
        await encoder.FlushAsync();

        // The stream size is read after FlushAsync, once the encoder has written everything.
        var bytes = new byte[png.Size];
        png.Seek(0);
        using var reader = new DataReader(png.GetInputStreamAt(0));
        await reader.LoadAsync((uint)png.Size);
        reader.ReadBytes(bytes);
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }
}
