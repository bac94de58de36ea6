// Stand-in for Windows on Linux: WinRT's basic types.
namespace Windows.Foundation;

public readonly record struct Size(double Width, double Height);
