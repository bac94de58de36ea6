// Stand-in for Windows on Linux: what the shell's thumbnails and app logos need of SkiaSharp.
using SkiaSharp;

namespace Bridge.Stubs;

static class Imaging
{
    public static bool IsImage(byte[] bytes)
    {
        using var codec = SKCodec.Create(new SKMemoryStream(bytes));
        return codec is not null;
    }

    /// <summary>A see-through square PNG: the shell's placeholder for a file with no picture of its own.</summary>
    public static byte[] Blank(int size)
    {
        using var bitmap = new SKBitmap(size, size);
        bitmap.Erase(SKColors.Transparent);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
