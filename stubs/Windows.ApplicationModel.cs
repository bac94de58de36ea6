// Stand-in for Windows on Linux: a toast's sending app, with its logo from a world file (or none).
using Bridge.Stubs;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel;

public sealed class AppInfo(string name, string aumid, string? logo)
{
    public string AppUserModelId { get; } = aumid;
    public AppDisplayInfo DisplayInfo { get; } = new(name, logo);
}

public sealed class AppDisplayInfo(string name, string? logo)
{
    public string DisplayName { get; } = name;

    /// <summary>The app's logo file as it is, or a blank one of the asked size where the app has none.</summary>
    public RandomAccessStreamReference GetLogo(Size size) => new(() => logo is null
        ? Imaging.Blank((int)size.Width)
        : File.ReadAllBytes(Path.Combine(World.Folder, logo)));
}
