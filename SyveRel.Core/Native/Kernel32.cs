/*
 * Declares kernel32 and advapi32 entry points with their sequential structs, plus two helpers that
 * open a process by id with limited query rights and read either its image path or its elevation.
 * Both helpers return null instead of throwing when the process cannot be opened or a query fails.
 * They close every handle they open in finally blocks, closing the token before the process
 * handle. CurrentProcessElevated turns the null case into false.
 */
using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>kernel32.dll / advapi32.dll: processes, memory, tokens.</summary>
public static class Kernel32
{
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_QUERY = 0x8;
    /// <summary>
    /// TokenElevation is the information class whose result is a single int, which is why
    /// GetTokenInformation takes an out int of sizeof(int).
    /// </summary>
    private const int TokenElevation = 20;

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    /// <summary>
    /// dwLength must be set to the size of this struct before GlobalMemoryStatusEx is called, which
    /// is why the struct is passed by ref.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    /// <summary>
    /// The nuint fields make the layout follow pointer size, so cb has to be the marshalled size of
    /// this struct for the running process's bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_MEMORY_COUNTERS_EX
    {
        public uint cb;
        public uint PageFaultCount;
        public nuint PeakWorkingSetSize;
        public nuint WorkingSetSize;
        public nuint QuotaPeakPagedPoolUsage;
        public nuint QuotaPagedPoolUsage;
        public nuint QuotaPeakNonPagedPoolUsage;
        public nuint QuotaNonPagedPoolUsage;
        public nuint PagefileUsage;
        public nuint PeakPagefileUsage;
        public nuint PrivateUsage;
    }

    [DllImport("kernel32.dll", SetLastError = true)] public static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", EntryPoint = "K32GetProcessMemoryInfo")] public static extern bool GetProcessMemoryInfo(nint h, out PROCESS_MEMORY_COUNTERS_EX pmc, int cb);
    [DllImport("kernel32.dll")] public static extern bool GetProcessTimes(nint h, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll")] public static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX ms);
    [DllImport("kernel32.dll")] public static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS st);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageNameW(nint h, uint flags, char[] name, ref int size);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool GetTokenInformation(nint token, int cls, out int info, int length, out int returned);

    /// <summary>Full path of the process image; null when the process cannot be opened.</summary>
    public static string? ProcessPath(uint pid)
    {
        nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == 0) return null;
        try
        {
            // size goes in as the buffer's capacity in chars and comes back as the number of chars
            // written, without the terminator, so the string is cut to exactly the path. A path
            // longer than 1024 chars makes the call fail, and the method returns null.
            var buf = new char[1024];
            int size = buf.Length;
            return QueryFullProcessImageNameW(h, 0, buf, ref size) ? new string(buf, 0, size) : null;
        }
        finally { CloseHandle(h); }
    }

    /// <summary>Whether the process runs elevated; null when its token cannot be read.</summary>
    public static bool? IsElevated(uint pid)
    {
        nint h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == 0) return null;
        try
        {
            if (!OpenProcessToken(h, TOKEN_QUERY, out nint token)) return null;
            // The token is closed in its own finally before the outer finally closes the process
            // handle. A failure at any step gives null, not false.
            try { return GetTokenInformation(token, TokenElevation, out int elevated, sizeof(int), out _) ? elevated != 0 : null; }
            finally { CloseHandle(token); }
        }
        finally { CloseHandle(h); }
    }

    public static bool CurrentProcessElevated() => IsElevated((uint)Environment.ProcessId) == true;
}
