using System.Diagnostics;
using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace Bridge.Desktop;

/// The overview's sensor readings. The CPU temperature needs the elevated helper, so it comes
/// through a hook; the GPU's figures are Windows' own, read without the helper.
internal static class Sensors
{
    /// <summary>Set by BackEnd, so that SystemStats needn't know the helper's pipe.</summary>
    public static Func<double?>? Helper;

    public static double? CpuTemp() => Helper?.Invoke();

    /// <summary>Each part is null where Windows gives none: no adapter, no counters, no perf data.</summary>
    public static (string? Name, double? Load, double? Temp) Gpu()
    {
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using (adapter)
                {
                    var d = adapter.Description1;
                    if ((d.Flags & AdapterFlags.Software) != 0) continue;
                    return (d.Description, Load(), Temperature(MemoryMarshal.Cast<Vortice.Luid, long>([d.Luid])[0]));
                }
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or SharpGen.Runtime.SharpGenException) { }
        return (null, null, null);
    }

    /// <summary>
    /// The busiest engine type's share, summed over its "GPU Engine" instances: two samples apart,
    /// since a counter's first reading is always 0.
    /// </summary>
    static double? Load()
    {
        try
        {
            var counters = new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
                .Select(n => (Type: n[(n.IndexOf("engtype_", StringComparison.Ordinal) + 8)..],
                              Counter: new PerformanceCounter("GPU Engine", "Utilization Percentage", n, true)))
                .ToList();
            foreach (var c in counters) c.Counter.NextValue();
            Thread.Sleep(200);
            var load = counters.GroupBy(c => c.Type).Select(g => g.Sum(c => (double)c.Counter.NextValue())).DefaultIfEmpty().Max();
            foreach (var c in counters) c.Counter.Dispose();
            return counters.Count == 0 ? null : Math.Min(100, load);
        }
        catch (Exception e) when (e is PlatformNotSupportedException or InvalidOperationException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The adapter's temperature in °C, from its perf data (given in tenths); 0 means the driver gives none.</summary>
    static unsafe double? Temperature(long luid)
    {
        try
        {
            var open = new D3DKMT_OPENADAPTERFROMLUID { AdapterLuid = luid };
            if (D3DKMTOpenAdapterFromLuid(ref open) != 0) return null;
            try
            {
                var perf = new D3DKMT_ADAPTER_PERFDATA();
                var query = new D3DKMT_QUERYADAPTERINFO
                {
                    hAdapter = open.hAdapter, Type = 62 /*KMTQAITYPE_ADAPTERPERFDATA*/,
                    pPrivateDriverData = (nint)(&perf), PrivateDriverDataSize = (uint)sizeof(D3DKMT_ADAPTER_PERFDATA),
                };
                return D3DKMTQueryAdapterInfo(ref query) == 0 && perf.Temperature > 0 ? perf.Temperature / 10.0 : null;
            }
            finally
            {
                var close = new D3DKMT_CLOSEADAPTER { hAdapter = open.hAdapter };
                D3DKMTCloseAdapter(ref close);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("gdi32.dll")] static extern int D3DKMTOpenAdapterFromLuid(ref D3DKMT_OPENADAPTERFROMLUID a);
    [DllImport("gdi32.dll")] static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO q);
    [DllImport("gdi32.dll")] static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER c);

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct D3DKMT_OPENADAPTERFROMLUID { public long AdapterLuid; public uint hAdapter; }

    [StructLayout(LayoutKind.Sequential)]
    struct D3DKMT_QUERYADAPTERINFO { public uint hAdapter; public int Type; public nint pPrivateDriverData; public uint PrivateDriverDataSize; }

    [StructLayout(LayoutKind.Sequential)]
    struct D3DKMT_CLOSEADAPTER { public uint hAdapter; }

    [StructLayout(LayoutKind.Sequential)]
    struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PCIEBandwidth;
        public uint FanRPM, Power, Temperature;
        public byte PowerStateOverride;
    }
}
