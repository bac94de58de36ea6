// Stand-in for Windows on Linux: files and their thumbnails. An image is its own thumbnail; any other
// file gets a blank one of the asked size.
using Bridge.Stubs;
using Windows.Storage.FileProperties;

namespace Windows.Storage;

public sealed class StorageFile
{
    public string Path { get; private init; } = "";

    public static Task<StorageFile> GetFileFromPathAsync(string path) => File.Exists(path)
        ? Task.FromResult(new StorageFile { Path = path })
        : Task.FromException<StorageFile>(new FileNotFoundException("The system cannot find the file specified.", path));

    public Task<StorageItemThumbnail> GetThumbnailAsync(ThumbnailMode mode, uint requestedSize, ThumbnailOptions options) =>
        Task.Run(() =>
        {
            var bytes = File.ReadAllBytes(Path);
            return new StorageItemThumbnail(Imaging.IsImage(bytes) ? bytes : Imaging.Blank((int)requestedSize));
        });
}
