using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SyveRel.Core.Native;

namespace SyveRel.Core.Monitoring;

/// <summary>The readings a subscriber asks for; only those are sampled.</summary>
[Flags]
public enum MetricSet
{
    None = 0,
    Cpu = 1,
    Ram = 2,
    Gpu = 4,
    Vram = 8,
    CpuTemp = 16,
    GpuTemp = 32,
    Battery = 64,
    Network = 128,
    Uptime = 256,
    Summary = Cpu | Ram
}

/// <summary>One reading of the system. A value Windows does not expose here is null, never invented.</summary>
public sealed class SystemSnapshot
{
    public double? CpuPercent { get; init; }
    public double? GpuPercent { get; init; }
    public string GpuName { get; init; } = "";
    public double? RamPercent { get; init; }
    public double? RamUsedGB { get; init; }
    public double? RamTotalGB { get; init; }
    public double? VramUsedGB { get; init; }
    public double? VramTotalGB { get; init; }
    public double? CpuTempC { get; init; }
    public double? GpuTempC { get; init; }
    public string CpuTempSource { get; init; } = "";
    public string GpuTempSource { get; init; } = "";
    public bool BatteryPresent { get; init; }
    public int? BatteryPercent { get; init; }
    public bool? OnAc { get; init; }
    public double? NetDownBps { get; init; }
    public double? NetUpBps { get; init; }
    public TimeSpan Uptime { get; init; }
}

/// <summary>
/// Real system readings from Windows. <see cref="Shared"/> samples only the metrics its live
/// subscriptions need, at the fastest interval they ask for times the performance-mode multiplier;
/// with no subscription it does nothing. Rates (CPU, network) come from successive samples.
/// </summary>
public sealed class SystemMonitor
{
    public static SystemMonitor Shared { get; } = new();

    /// <summary>Everything the diagnostics view shows.</summary>
    public static MetricSet CostMetrics { get; } = MetricSet.Cpu | MetricSet.Ram | MetricSet.Gpu | MetricSet.Vram | MetricSet.CpuTemp
                                                 | MetricSet.GpuTemp | MetricSet.Battery | MetricSet.Network | MetricSet.Uptime;

    private sealed class Subscription(SystemMonitor owner, MetricSet metrics, int intervalMs, Action<SystemSnapshot> onSample) : IDisposable
    {
        public readonly MetricSet Metrics = metrics;
        /// <summary>
        /// Intervals under 100 ms are raised to 100, so no subscriber can drive the timer faster
        /// than that.
        /// </summary>
        public readonly int IntervalMs = Math.Max(100, intervalMs);
        public readonly Action<SystemSnapshot> OnSample = onSample;
        /// <summary>
        /// NextDue starts at 0, so a new subscription is due on the first tick.
        /// </summary>
        public long NextDue;
        public void Dispose() => owner.Unsubscribe(this);
    }

    private readonly object _gate = new();
    /// <summary>
    /// Reads take their own lock, not _gate. A slow sample then never blocks Subscribe, Unsubscribe
    /// or SetIntervalMultiplier, and the previous-sample fields are touched only under this lock.
    /// </summary>
    private readonly object _readGate = new();
    private readonly List<Subscription> _subs = [];
    private Timer? _timer;
    private double _multiplier = 1;
    private int _busy;

    private (long idle, long kernel, long user)? _cpuPrev;
    private (long rx, long tx, long at)? _netPrev;
    private (string Name, string Device, string Key)? _gpu;
    private PdhCounter? _gpuLoad, _vramUsed, _thermal;

    public IDisposable Subscribe(MetricSet metrics, int intervalMs, Action<SystemSnapshot> onSample)
    {
        var s = new Subscription(this, metrics, intervalMs, onSample);
        lock (_gate) { _subs.Add(s); Reschedule(); }
        return s;
    }

    private void Unsubscribe(Subscription s)
    {
        lock (_gate) { _subs.Remove(s); Reschedule(); }
    }

    /// <summary>Stretches every sampling interval (performance modes slow the monitor down).</summary>
    public void SetIntervalMultiplier(double multiplier)
    {
        lock (_gate) { _multiplier = multiplier; Reschedule(); }
    }

    private void Reschedule()
    {
        // With no subscribers the timer is disposed, so nothing is sampled at all.
        if (_subs.Count == 0) { _timer?.Dispose(); _timer = null; return; }
        // The period is the shortest interval stretched by the multiplier. For example,
        // subscribers at 1000 and 250 ms with multiplier 2 give a 500 ms period.
        int period = (int)(_subs.Min(s => s.IntervalMs) * _multiplier);
        _timer ??= new Timer(_ => Tick());
        // Due time 0 fires a tick at once on every change, so a new subscriber gets a reading
        // without waiting a full period.
        _timer.Change(0, period);
    }

    private void Tick()
    {
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;   // a slow sample is never stacked
        try
        {
            long now = Environment.TickCount64;
            Subscription[] due;
            MetricSet wanted;
            lock (_gate)
            {
                // Every live subscription's metrics are read, not just the due ones. The CPU and
                // network baselines therefore advance on every sample, whichever subscriber is
                // due.
                wanted = _subs.Aggregate(MetricSet.None, (m, s) => m | s.Metrics);
                due = _subs.Where(s => now >= s.NextDue).ToArray();
                // The 50 ms slack lets a tick that lands slightly early still count. Without it, a
                // 1000 ms subscriber on a 1000 ms timer could miss every other tick through
                // jitter.
                foreach (var s in due) s.NextDue = now + (long)(s.IntervalMs * _multiplier) - 50;
            }
            // The timer runs at the fastest interval, so slower subscribers are often not due.
            // Then nothing is read.
            if (due.Length == 0) return;
            var snap = Read(wanted);
            foreach (var s in due)
            {
                // Each callback is guarded on its own, so one throwing subscriber does not stop
                // the others from getting the snapshot.
                try { s.OnSample(snap); }
                catch (Exception ex) { Log.Warn("Monitor subscriber: " + ex.Message); }
            }
        }
        catch (Exception ex) { Log.Warn("Monitor sample: " + ex.Message); }
        finally { Volatile.Write(ref _busy, 0); }
    }

    /// <summary>A direct reading of every metric (CPU and network rates need a previous call).</summary>
    public SystemSnapshot Sample() => Read(CostMetrics);

    /// <summary>
    /// A direct Sample() call shares this state with the timer. It moves the baseline that the next
    /// timer reading's CPU and network rates are measured against.
    /// </summary>
    private SystemSnapshot Read(MetricSet m)
    {
        lock (_readGate)
        {
            double? cpu = null, ramPct = null, ramUsed = null, ramTotal = null, gpuPct = null, vramUsed = null, vramTotal = null,
                    cpuTemp = null, gpuTemp = null, down = null, up = null;
            string gpuName = "", cpuSrc = "", gpuSrc = "";
            bool battery = false; int? batteryPct = null; bool? onAc = null;

            if (m.HasFlag(MetricSet.Cpu)) cpu = CpuLoad();
            if (m.HasFlag(MetricSet.Ram))
            {
                var ms = new Kernel32.MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<Kernel32.MEMORYSTATUSEX>() };
                if (Kernel32.GlobalMemoryStatusEx(ref ms))
                {
                    // Dividing by 2^30 gives binary gigabytes: 17179869184 bytes becomes 16.0.
                    ramTotal = ms.ullTotalPhys / 1073741824.0;
                    ramUsed = (ms.ullTotalPhys - ms.ullAvailPhys) / 1073741824.0;
                    ramPct = 100.0 * ramUsed / ramTotal;
                }
            }
            if ((m & (MetricSet.Gpu | MetricSet.Vram | MetricSet.GpuTemp)) != 0)
            {
                // When no primary adapter is found, _gpu stays null and the lookup is tried again
                // on the next read.
                _gpu ??= PrimaryAdapter();
                gpuName = _gpu?.Name ?? "";
            }
            if (m.HasFlag(MetricSet.Gpu)) gpuPct = GpuLoad();
            if (m.HasFlag(MetricSet.Vram))
            {
                _vramUsed ??= new PdhCounter(@"\GPU Adapter Memory(*)\Dedicated Usage");
                var used = _vramUsed.Read();
                // Usage is summed over all adapter instances. With no instances, used stays null
                // while the total may still be read.
                if (used.Count > 0) vramUsed = used.Sum(v => v.Value) / 1073741824.0;
                vramTotal = VramTotal() / 1073741824.0;
            }
            if (m.HasFlag(MetricSet.CpuTemp))
            {
                _thermal ??= new PdhCounter(@"\Thermal Zone Information(*)\Temperature");
                // Zones reporting 0 are dropped. The hottest remaining zone is taken and converted
                // from kelvin: 318.15 becomes 45.0 °C.
                var zones = _thermal.Read().Where(z => z.Value > 0).ToList();
                if (zones.Count > 0) { cpuTemp = zones.Max(z => z.Value) - 273.15; cpuSrc = "ACPI thermal zone (firmware)"; }
                else cpuSrc = "not exposed: no ACPI thermal zone reports a temperature";
            }
            if (m.HasFlag(MetricSet.GpuTemp))
            {
                // The adapter is already resolved here even when only GpuTemp is asked for, since
                // the check above includes that flag.
                gpuTemp = _gpu is { } g ? GpuTemperature(g.Device) : null;
                gpuSrc = gpuTemp is null ? "not exposed by the graphics driver" : "graphics driver (WDDM adapter performance data)";
            }
            if (m.HasFlag(MetricSet.Battery))
            {
                Kernel32.SYSTEM_POWER_STATUS ps = default;
                if (Kernel32.GetSystemPowerStatus(ref ps))
                {
                    battery = ps.BatteryFlag != 128 && ps.BatteryFlag != 255;
                    // A percentage above 100, or any percentage without a battery, is reported as
                    // null.
                    batteryPct = battery && ps.BatteryLifePercent <= 100 ? ps.BatteryLifePercent : null;
                    // Only status values 1 and 0 map to true and false. Any other value leaves it
                    // unknown.
                    onAc = ps.ACLineStatus == 1 ? true : ps.ACLineStatus == 0 ? false : null;
                }
            }
            if (m.HasFlag(MetricSet.Network)) (down, up) = NetworkRates();

            // Uptime is filled on every read, whether or not MetricSet.Uptime was asked for.
            return new SystemSnapshot
            {
                CpuPercent = cpu, GpuPercent = gpuPct, GpuName = gpuName,
                RamPercent = ramPct, RamUsedGB = ramUsed, RamTotalGB = ramTotal,
                VramUsedGB = vramUsed, VramTotalGB = vramTotal,
                CpuTempC = cpuTemp, GpuTempC = gpuTemp, CpuTempSource = cpuSrc, GpuTempSource = gpuSrc,
                BatteryPresent = battery, BatteryPercent = batteryPct, OnAc = onAc,
                NetDownBps = down, NetUpBps = up,
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64)
            };
        }
    }

    /// <summary>"12.3 MB/s" style; N/A when unknown.</summary>
    public static string FormatRate(double? bytesPerSecond)
    {
        if (bytesPerSecond is not double b) return "N/A";
        string[] units = ["B/s", "KB/s", "MB/s", "GB/s"];
        int u = 0;
        // For example, 1536 gives "1.5 KB/s" and 512 gives "512 B/s". The scale stops at GB/s, so
        // 2 TiB/s shows as "2048.0 GB/s".
        while (b >= 1024 && u < units.Length - 1) { b /= 1024; u++; }
        return u == 0 ? $"{b:0} {units[u]}" : $"{b:0.0} {units[u]}";
    }

    // ------------------------------------------------------------------ readings

    [DllImport("kernel32.dll")] private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    /// <summary>Busy share of all cores since the previous call (kernel time includes idle time).</summary>
    private double? CpuLoad()
    {
        if (!GetSystemTimes(out long idle, out long kernel, out long user)) return null;
        double? load = null;
        // The first call only stores the baseline and returns null.
        if (_cpuPrev is var (pi, pk, pu))
        {
            // Kernel time already includes idle time, so busy equals total minus idle. For
            // example, kernel +600, user +400 and idle +250 give 750 of 1000, which is 75%.
            long total = kernel - pk + (user - pu);
            if (total > 0) load = Math.Clamp(100.0 * (total - (idle - pi)) / total, 0, 100);
        }
        _cpuPrev = (idle, kernel, user);
        return load;
    }

    /// <summary>As Task Manager: the busiest engine type (3D, copy, video...), its instances summed.</summary>
    private double? GpuLoad()
    {
        _gpuLoad ??= new PdhCounter(@"\GPU Engine(*)\Utilization Percentage");
        var engines = _gpuLoad.Read();
        if (engines.Count == 0) return null;
        // Instance names are cut from "engtype_" onward so that all instances of one engine type
        // group together. A name without it is kept whole.
        static string EngineType(string instance) => instance[Math.Max(0, instance.IndexOf("engtype_", StringComparison.Ordinal))..];
        // Summed instances can pass 100, so the result is capped.
        return Math.Min(100, engines.GroupBy(e => EngineType(e.Name)).Max(g => g.Sum(e => e.Value)));
    }

    private (double?, double?) NetworkRates()
    {
        long rx = 0, tx = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, and the loopback interface, are left out of the totals.
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var st = ni.GetIPStatistics();
            rx += st.BytesReceived;
            tx += st.BytesSent;
        }
        long now = Stopwatch.GetTimestamp();
        (double?, double?) rates = (null, null);
        // A rate needs a previous sample and a later timestamp, so the first call returns nulls.
        if (_netPrev is var (prx, ptx, pat) && now > pat)
        {
            double dt = (double)(now - pat) / Stopwatch.Frequency;
            // Totals can drop, for example when an interface leaves the up set. A negative
            // difference is clamped to 0.
            rates = (Math.Max(0, (rx - prx) / dt), Math.Max(0, (tx - ptx) / dt));
        }
        _netPrev = (rx, tx, now);
        return rates;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);

    /// <summary>The adapter driving the primary display: its name, GDI device name and registry key.</summary>
    private static (string, string, string)? PrimaryAdapter()
    {
        const int DISPLAY_DEVICE_PRIMARY_DEVICE = 0x4;
        var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        // The size field is set again before every call, because EnumDisplayDevicesW reads it on
        // input.
        for (uint i = 0; EnumDisplayDevicesW(null, i, ref dd, 0); i++, dd.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
            if ((dd.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0) return (dd.DeviceString, dd.DeviceName, dd.DeviceKey);
        return null;
    }

    /// <summary>Dedicated video memory the driver reports in the adapter's registry key.</summary>
    private double? VramTotal()
    {
        if (_gpu is not { } g) return null;
        const string prefix = @"\Registry\Machine\";
        // The key comes as a kernel-style path. Stripping the prefix lets it be opened under
        // HKEY_LOCAL_MACHINE.
        var path = g.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? g.Key[prefix.Length..] : g.Key;
        using var key = Registry.LocalMachine.OpenSubKey(path);
        // The 64-bit value is tried first. An int fallback goes through uint so that sizes of 2
        // GiB and more are not negative.
        return (key?.GetValue("HardwareInformation.qwMemorySize") ?? key?.GetValue("HardwareInformation.MemorySize")) switch
        {
            long l => l,
            int i => (uint)i,
            byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b, 0),
            _ => null
        };
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct D3DKMT_OPENADAPTERFROMGDIDISPLAYNAME
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public uint hAdapter;
        public long AdapterLuid;
        public uint VidPnSourceId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO { public uint hAdapter; public int Type; public nint pPrivateDriverData; public uint PrivateDriverDataSize; }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint PhysicalAdapterIndex;
        public ulong MemoryFrequency, MaxMemoryFrequency, MaxMemoryFrequencyOC, MemoryBandwidth, PCIEBandwidth;
        public uint FanRPM, Power, Temperature;
        public byte PowerStateOverride;
    }

    private const int KMTQAITYPE_ADAPTERPERFDATA = 62;

    [DllImport("gdi32.dll")] private static extern int D3DKMTOpenAdapterFromGdiDisplayName(ref D3DKMT_OPENADAPTERFROMGDIDISPLAYNAME open);
    [DllImport("gdi32.dll")] private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO query);
    [DllImport("gdi32.dll")] private static extern int D3DKMTCloseAdapter(ref uint hAdapter);

    /// <summary>The adapter's main temperature sensor (WDDM 2.4+ drivers, in tenths of a degree); null when not reported.</summary>
    private static double? GpuTemperature(string gdiDevice)
    {
        var open = new D3DKMT_OPENADAPTERFROMGDIDISPLAYNAME { DeviceName = gdiDevice };
        if (D3DKMTOpenAdapterFromGdiDisplayName(ref open) != 0) return null;
        nint buf = Marshal.AllocHGlobal(Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>());
        try
        {
            // The buffer is zeroed first, so a driver that leaves Temperature unset reads as 0,
            // which is treated as not reported.
            Marshal.StructureToPtr(new D3DKMT_ADAPTER_PERFDATA(), buf, false);
            var q = new D3DKMT_QUERYADAPTERINFO { hAdapter = open.hAdapter, Type = KMTQAITYPE_ADAPTERPERFDATA, pPrivateDriverData = buf, PrivateDriverDataSize = (uint)Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>() };
            if (D3DKMTQueryAdapterInfo(ref q) != 0) return null;
            uint t = Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(buf).Temperature;
            // The value is in tenths of a degree: 655 becomes 65.5 °C.
            return t > 0 ? t / 10.0 : null;
        }
        finally
        {
            Marshal.FreeHGlobal(buf);
            // The adapter is closed and the buffer freed on every path after a successful open,
            // including a failed query.
            D3DKMTCloseAdapter(ref open.hAdapter);
        }
    }

    /// <summary>One performance counter with a wildcard instance, read through PDH.</summary>
    private sealed class PdhCounter
    {
        private const uint PDH_FMT_DOUBLE = 0x200, PDH_MORE_DATA = 0x800007D2;

        [StructLayout(LayoutKind.Sequential)]
        private struct Item { public nint Name; public uint Status; public double Value; }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhOpenQueryW(string? source, nint user, out nint query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhAddEnglishCounterW(nint query, string path, nint user, out nint counter);
        [DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(nint query);
        [DllImport("pdh.dll", CharSet = CharSet.Unicode)] private static extern uint PdhGetFormattedCounterArrayW(nint counter, uint format, ref uint size, out uint count, nint items);

        private readonly nint _query, _counter;
        private readonly bool _ok;

        public PdhCounter(string path)
        {
            _ok = PdhOpenQueryW(null, 0, out _query) == 0 && PdhAddEnglishCounterW(_query, path, 0, out _counter) == 0;
            if (_ok) PdhCollectQueryData(_query);   // rate counters need a first collection to compare with
        }

        /// <summary>Each instance's value at this collection; empty when the counter does not exist here.</summary>
        public List<(string Name, double Value)> Read()
        {
            var list = new List<(string, double)>();
            uint size = 0;
            // The first call passes size 0 to learn the needed size. Any answer other than
            // PDH_MORE_DATA means there is nothing to read.
            if (!_ok || PdhCollectQueryData(_query) != 0 || PdhGetFormattedCounterArrayW(_counter, PDH_FMT_DOUBLE, ref size, out _, 0) != PDH_MORE_DATA)
                return list;
            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArrayW(_counter, PDH_FMT_DOUBLE, ref size, out uint count, buf) != 0) return list;
                for (int i = 0; i < count; i++)
                {
                    // Items lie back to back in the buffer. Each name is copied to a managed
                    // string before the buffer is freed.
                    var item = Marshal.PtrToStructure<Item>(buf + i * Marshal.SizeOf<Item>());
                    if (item.Status <= 1) list.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value));   // valid or new data
                }
            }
            finally { Marshal.FreeHGlobal(buf); }
            return list;
        }
    }
}
