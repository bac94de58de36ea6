using Bridge.Desktop;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace Bridge.Kit.Win32;

internal static class Icons
{
    /// <summary>A file's icon as the shell shows it, as a PNG data: URL no larger than size.</summary>
    public static async Task<string> Png(string path, uint size)
    {
        var file = await StorageFile.GetFileFromPathAsync(path);
        using var thumb = await file.GetThumbnailAsync(ThumbnailMode.SingleItem, size, ThumbnailOptions.UseCurrentScale);
        return await IconCache.ToPng(thumb, size);
    }
}
