// Stand-in for Windows on Linux: the signed-in user's identity, from the Linux user's id.
namespace System.Security.Principal;

public sealed class WindowsIdentity
{
    public SecurityIdentifier? User { get; private init; }

    public static WindowsIdentity GetCurrent() => new()
    {
        User = new SecurityIdentifier("S-1-5-21-" + File.ReadLines("/proc/self/status")
            .First(l => l.StartsWith("Uid:")).Split('\t', StringSplitOptions.RemoveEmptyEntries)[1]),
    };
}

public sealed class SecurityIdentifier(string value)
{
    public string Value { get; } = value;
}
