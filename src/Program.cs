using Bridge.Kit.Ipc;

namespace Bridge.Desktop;

/// <summary>The start: Bridge runs it with --bridge-pid, the app itself elevated with --secure-dns, the uninstaller with --uninstall.</summary>
static class Program
{
    static async Task<int> Main(string[] args)
    {
        var dns = Array.IndexOf(args, "--secure-dns");
        if (dns >= 0 && dns + 1 < args.Length) return SecureDns.Apply(args[dns + 1] == "on");
        if (args.Contains("--uninstall"))
        {
            Uninstall.PutWindowsBack();
            return 0;
        }
        await Rpc.Serve(new BackEnd(), Console.In, Console.Out);
        return 0;
    }
}
