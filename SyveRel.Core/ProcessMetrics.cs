/*
 * Samples memory and CPU use for every running process whose image name is in the owned list, plus
 * one extra name, and returns one record per process. For each process it opens a limited-query
 * handle and reads the memory counters and the cumulative kernel plus user time. The CPU time used
 * since the previous call becomes a percentage. The per-pid table in _last persists between calls,
 * so the instance must be reused: the first sample of any pid reports 0%. Pids that were not read
 * this round are dropped from the table.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SyveRel.Core.Native;

namespace SyveRel.Core;

public sealed record OwnedProcessSample(string Name, int Pid, double WorkingSetMB, double PrivateMB, double CpuPercent);

/// <summary>
/// Real per-process metrics for SyveRel-owned processes only. Anything that cannot be
/// read is NaN. CPU% is computed from successive process-time deltas.
/// </summary>
public sealed class ProcessMetrics
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    private readonly Dictionary<int, (long cpu100ns, long stamp)> _last = new();

    public List<OwnedProcessSample> Sample()
    {
        var list = new List<OwnedProcessSample>();
        long now = Stopwatch.GetTimestamp();
        var seen = new HashSet<int>();
        foreach (var name in Paths.OwnedProcessNames.Append("PresentMon"))
        {
            foreach (var p in Process.GetProcessesByName(name))
            {
                using (p)
                {
                    nint h = Kernel32.OpenProcess(ProcessQueryLimitedInformation, false, (uint)p.Id);
                    // An unopenable process gets NaN for all three metrics, and its pid is not
                    // added to seen, so any earlier CPU baseline for it is discarded at the end.
                    if (h == nint.Zero) { list.Add(new OwnedProcessSample(name, p.Id, double.NaN, double.NaN, double.NaN)); continue; }
                    try
                    {
                        Kernel32.PROCESS_MEMORY_COUNTERS_EX pmc;
                        Kernel32.GetProcessMemoryInfo(h, out pmc, Marshal.SizeOf<Kernel32.PROCESS_MEMORY_COUNTERS_EX>());
                        Kernel32.GetProcessTimes(h, out long _, out long _, out long kernel, out long user);
                        long cpu100ns = kernel + user;
                        double pct = 0;
                        if (_last.TryGetValue(p.Id, out var prev))
                        {
                            double dt = (double)(now - prev.stamp) / Stopwatch.Frequency;
                            // The difference is in 100 ns units and is turned into seconds, then
                            // divided by the elapsed time and the core count. For example,
                            // 5,000,000 units over 1 s on 4 cores gives 5e6/1e7/1/4*100 = 12.5%,
                            // so 100% means every core was busy.
                            if (dt > 0) pct = (cpu100ns - prev.cpu100ns) / 1e7 / dt / Environment.ProcessorCount * 100.0;
                        }
                        _last[p.Id] = (cpu100ns, now);
                        seen.Add(p.Id);
                        list.Add(new OwnedProcessSample(name, p.Id,
                            pmc.WorkingSetSize.ToUInt64() / 1048576.0,
                            pmc.PrivateUsage.ToUInt64() / 1048576.0,
                            Math.Max(0, pct)));
                    }
                    finally { Kernel32.CloseHandle(h); }
                }
            }
        }
        foreach (var k in _last.Keys.Where(k => !seen.Contains(k)).ToList()) _last.Remove(k);
        return list;
    }
}
