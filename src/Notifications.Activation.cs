using System.Runtime.InteropServices;

namespace Bridge.Desktop;

internal sealed partial class Notifications
{
    /// <summary>The shell's activator for packaged apps, which Bring asks to bring an app forward.</summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    private class ApplicationActivationManager;
}
