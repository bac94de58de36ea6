// Stand-in for Windows on Linux: WinRT's streams, as bytes in memory.
namespace Windows.Storage.Streams;

public interface IInputStream : IDisposable;

public interface IRandomAccessStream : IDisposable
{
    ulong Size { get; }
    void Seek(ulong position);
    IInputStream GetInputStreamAt(ulong position);
}

public interface IRandomAccessStreamWithContentType : IRandomAccessStream;

public class InMemoryRandomAccessStream : IRandomAccessStreamWithContentType, IInputStream
{
    internal MemoryStream Data { get; }

    public InMemoryRandomAccessStream() => Data = new MemoryStream();

    internal InMemoryRandomAccessStream(byte[] bytes) => Data = new MemoryStream(bytes);

    public ulong Size => (ulong)Data.Length;

    public void Seek(ulong position) => Data.Position = (long)position;

    public IInputStream GetInputStreamAt(ulong position) => new InMemoryRandomAccessStream(Data.ToArray()[(int)position..]);

    public void Dispose() => Data.Dispose();
}

public sealed class DataReader(IInputStream input) : IDisposable
{
    byte[] _loaded = [];

    public Task<uint> LoadAsync(uint count)
    {
        var data = ((InMemoryRandomAccessStream)input).Data;
        _loaded = new byte[Math.Min(count, data.Length - data.Position)];
        data.ReadExactly(_loaded);
        return Task.FromResult((uint)_loaded.Length);
    }

    /// <summary>
    /// Each call copies from the start of the loaded bytes and does not move on, unlike WinRT's
    /// DataReader, whose reads take the buffer's bytes in turn.
    /// </summary>
    public void ReadBytes(byte[] buffer) => _loaded.AsSpan(0, buffer.Length).CopyTo(buffer);

    public void Dispose() => input.Dispose();
}

/// <summary>Opens its bytes when asked, as a reference to a file does.</summary>
public sealed class RandomAccessStreamReference(Func<byte[]> read)
{
    public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
        Task.Run<IRandomAccessStreamWithContentType>(() => new InMemoryRandomAccessStream(read()));
}
