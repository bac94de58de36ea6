// Stand-in for Windows on Linux: a file's thumbnail, as image bytes in memory.
using Windows.Storage.Streams;

namespace Windows.Storage.FileProperties;

public enum ThumbnailMode { PicturesView, VideosView, MusicView, DocumentsView, ListView, SingleItem }

[Flags]
public enum ThumbnailOptions : uint { None = 0, ReturnOnlyIfCached = 1, ResizeThumbnail = 2, UseCurrentScale = 4 }

public sealed class StorageItemThumbnail : InMemoryRandomAccessStream
{
    internal StorageItemThumbnail(byte[] bytes) : base(bytes)
    {
    }
}
