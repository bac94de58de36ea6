// Stand-in for Windows on Linux: WinRT's imaging, handed on to SkiaSharp: decode, scale down, encode PNG.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, P010 = 104, Yuy2 = 107 }

public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant }

public sealed class SoftwareBitmap(SKBitmap bitmap) : IDisposable
{
    internal SKBitmap Bitmap { get; } = bitmap;
    public int PixelWidth => Bitmap.Width;
    public int PixelHeight => Bitmap.Height;

    public void Dispose() => Bitmap.Dispose();
}

public sealed class BitmapDecoder
{
    readonly byte[] _bytes;

    BitmapDecoder(byte[] bytes) => _bytes = bytes;

    /// <summary>Bytes that aren't an image fail as Windows' own decoder does: no component for them.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        // Only an in-memory stream works here; any other stream kind throws a cast exception,
        // whereas Windows reads any random-access stream.
        var bytes = ((InMemoryRandomAccessStream)stream).Data.ToArray();
        return Bridge.Stubs.Imaging.IsImage(bytes)
            ? Task.FromResult(new BitmapDecoder(bytes))
            : Task.FromException<BitmapDecoder>(new COMException("No imaging component was found.", unchecked((int)0x88982F50)));
    }

    /// <summary>
    /// Format and alpha mode are ignored, and the pixels always come out as 32-bit BGRA, whereas
    /// Windows converts to the format asked for.
    /// </summary>
    public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha) =>
        Task.FromResult(new SoftwareBitmap(SKBitmap.Decode(_bytes).Copy(SKColorType.Bgra8888)));
}

public sealed class BitmapTransform
{
    public uint ScaledWidth { get; set; }
    public uint ScaledHeight { get; set; }
    public BitmapInterpolationMode InterpolationMode { get; set; }
}

public sealed class BitmapEncoder
{
    /// <summary>
    /// The Guid is used only as a name, since CreateAsync ignores the encoder id.
    /// </summary>
    public static Guid PngEncoderId { get; } = new("27949969-876a-41d7-9447-568f6a35a4dc");

    readonly InMemoryRandomAccessStream _output;
    SKBitmap? _bitmap;

    BitmapEncoder(InMemoryRandomAccessStream output) => _output = output;

    public BitmapTransform BitmapTransform { get; } = new();

    /// <summary>
    /// Any encoder id gives a PNG here, whereas Windows picks the encoder by its id.
    /// </summary>
    public static Task<BitmapEncoder> CreateAsync(Guid encoderId, IRandomAccessStream stream) =>
        Task.FromResult(new BitmapEncoder((InMemoryRandomAccessStream)stream));

    public void SetSoftwareBitmap(SoftwareBitmap bitmap) => _bitmap = bitmap.Bitmap;

    public Task FlushAsync()
    {
        var bitmap = _bitmap!;
        // The interpolation mode is ignored, and Mitchell cubic resampling is always used.
        if (BitmapTransform.ScaledWidth > 0 && BitmapTransform.ScaledHeight > 0)
            bitmap = bitmap.Resize(new SKImageInfo((int)BitmapTransform.ScaledWidth, (int)BitmapTransform.ScaledHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        _output.Data.SetLength(0);
        png.SaveTo(_output.Data);
        if (bitmap != _bitmap) bitmap.Dispose();
        return Task.CompletedTask;
    }
}
