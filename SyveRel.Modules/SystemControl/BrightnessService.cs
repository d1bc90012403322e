/*
 * Lists the displays whose brightness can be changed and sets it, using WMI's WmiMonitorBrightness
 * classes for internal panels and the dxva2 monitor-configuration calls for monitors reached over
 * DDC/CI. Targets first adds one entry per WMI instance, then enumerates the display monitors and,
 * through WithPhysical, the physical monitors on each. Set picks the path by whether the target
 * carries a WMI instance name. Physical monitor handles exist only inside a WithPhysical call, so
 * a target keeps the display monitor handle and an index, and Set reopens the handles to reach the
 * same physical monitor again.
 */
using System.Management;
using System.Runtime.InteropServices;
using SyveRel.Core.Native;

namespace SyveRel.Modules.SystemControl;

/// <summary>A display whose brightness can be set: an internal panel (WMI) or an external monitor (DDC/CI).</summary>
public sealed class BrightnessTarget
{
    /// <summary>
    /// Fixed text for a panel; the description the monitor reports for a DDC/CI target.
    /// </summary>
    public string Name { get; init; } = "";
    public string Method { get; init; } = "";
    /// <summary>
    /// For WMI targets Min and Max are always 0 and 100; for DDC/CI they are the range the monitor
    /// returned from GetMonitorBrightness.
    /// </summary>
    public double Min { get; init; }
    public double Max { get; init; }
    /// <summary>
    /// Read when the targets are listed; Set updates it only after a successful write.
    /// </summary>
    public double Value { get; set; }
    /// <summary>WMI instance name of a panel.</summary>
    internal string? WmiInstance { get; init; }
    /// <summary>Display monitor handle and index of the physical monitor on it, for DDC/CI.</summary>
    internal (nint Monitor, int Index) Ddc { get; init; }
}

public static class BrightnessService
{
    /// <summary>
    /// Matches the native layout: a handle followed by a 128-character inline description, which
    /// ByValTStr marshals as characters embedded in each array element.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PHYSICAL_MONITOR
    {
        public nint hPhysicalMonitor;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szPhysicalMonitorDescription;
    }

    [DllImport("dxva2.dll")] private static extern bool GetNumberOfPhysicalMonitorsFromHMONITOR(nint monitor, out uint count);
    /// <summary>
    /// [Out] copies the elements the native call fills back into the managed array.
    /// </summary>
    [DllImport("dxva2.dll")] private static extern bool GetPhysicalMonitorsFromHMONITOR(nint monitor, uint count, [Out] PHYSICAL_MONITOR[] monitors);
    [DllImport("dxva2.dll")] private static extern bool DestroyPhysicalMonitors(uint count, PHYSICAL_MONITOR[] monitors);
    [DllImport("dxva2.dll")] private static extern bool GetMonitorBrightness(nint physical, out uint min, out uint current, out uint max);
    [DllImport("dxva2.dll", SetLastError = true)] private static extern bool SetMonitorBrightness(nint physical, uint value);

    public static List<BrightnessTarget> Targets()
    {
        var list = new List<BrightnessTarget>();
        try
        {
            // Each WMI instance becomes one target with a fixed 0–100 range and its current
            // brightness.
            using var s = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, CurrentBrightness FROM WmiMonitorBrightness");
            foreach (ManagementObject o in s.Get())
                list.Add(new BrightnessTarget { Name = "Built-in display", Method = "WMI (internal panel)", Min = 0, Max = 100,
                    Value = Convert.ToDouble(o["CurrentBrightness"]), WmiInstance = (string)o["InstanceName"] });
        }
        catch (ManagementException) { }   // no internal panel: the class has no instances or does not exist

        var monitors = new List<nint>();
        // The callback returns true so enumeration goes on; all handles are collected first, and
        // physical monitors are opened only after the enumeration has returned.
        User32.EnumDisplayMonitors(0, 0, (nint h, nint _, ref RECT _, nint _) => { monitors.Add(h); return true; }, 0);
        foreach (var h in monitors)
            WithPhysical(h, all =>
            {
                // Only physical monitors that answer GetMonitorBrightness become targets. The
                // index is stored with the display handle because the physical handles are
                // destroyed when WithPhysical returns. Example: a display with two physical
                // monitors where only the second answers yields one target with Ddc = (h, 1).
                for (int i = 0; i < all.Length; i++)
                    if (GetMonitorBrightness(all[i].hPhysicalMonitor, out uint min, out uint cur, out uint max))
                        list.Add(new BrightnessTarget { Name = all[i].szPhysicalMonitorDescription, Method = "DDC/CI (external monitor)",
                            Min = min, Max = max, Value = cur, Ddc = (h, i) });
                return true;
            });
        return list;
    }

    /// <summary>Sets the brightness; "OK" or the error.</summary>
    public static string Set(BrightnessTarget target, int value)
    {
        // Any exception from WMI or interop comes back as a "Brightness failed: " string instead
        // of propagating to the caller.
        try
        {
            // A WMI instance name marks a panel; every other target goes through its stored DDC/CI
            // pair.
            if (target.WmiInstance != null)
            {
                // Backslashes, then single quotes, in the instance name get a backslash in front
                // so the name fits inside the quoted WQL literal.
                using var s = new ManagementObjectSearcher(@"root\wmi", $"SELECT * FROM WmiMonitorBrightnessMethods WHERE InstanceName = '{target.WmiInstance.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                // WmiSetBrightness takes a timeout (here 1) and the brightness as a byte.
                foreach (ManagementObject o in s.Get()) o.InvokeMethod("WmiSetBrightness", [1u, (byte)value]);
            }
            else
            {
                var (h, i) = target.Ddc;
                // The physical monitors are reopened from the stored display handle. An index past
                // the current count, handles that cannot be opened and a refused write all lead to
                // the same message.
                if (!WithPhysical(h, all => i < all.Length && SetMonitorBrightness(all[i].hPhysicalMonitor, (uint)value)))
                    return "The monitor refused the brightness (is DDC/CI switched on in its menu?)";
            }
            // Reached only when no exception was thrown and the DDC/CI write, if used, reported
            // success.
            target.Value = value;
            return "OK";
        }
        catch (Exception ex) { return "Brightness failed: " + ex.Message; }
    }

    /// <summary>Runs <paramref name="use"/> on the physical monitors of a display monitor; false when they cannot be opened.</summary>
    private static bool WithPhysical(nint monitor, Func<PHYSICAL_MONITOR[], bool> use)
    {
        // A failed count or zero physical monitors returns false without calling use.
        if (!GetNumberOfPhysicalMonitorsFromHMONITOR(monitor, out uint n) || n == 0) return false;
        var all = new PHYSICAL_MONITOR[n];
        if (!GetPhysicalMonitorsFromHMONITOR(monitor, n, all)) return false;
        // The finally releases the handles after use returns or throws, so handles in the array
        // must not be kept beyond use.
        try { return use(all); }
        finally { DestroyPhysicalMonitors(n, all); }
    }
}
