/*
 * Reads battery state on each call. Win32 power status gives presence, percent, AC line, charging
 * and remaining time, and WMI queries add capacities when a battery exists.
 */
using System.Management;

using SyveRel.Core.Native;

namespace SyveRel.Modules.SystemControl;

public sealed record BatteryInfo(
    bool Present,
    int? Percent,
    bool? OnAc,
    bool Charging,
    TimeSpan? Remaining,
    string? Chemistry,
    int? DesignCapacity,
    int? FullCapacity);

public static class BatteryService
{
    public static BatteryInfo Read()
    {
        Kernel32.SYSTEM_POWER_STATUS st = default;
        // A failed native call returns a result with every field absent and Present false.
        if (!Kernel32.GetSystemPowerStatus(ref st)) return new(false, null, null, false, null, null, null, null);
        bool present = st.BatteryFlag != 128 && st.BatteryFlag != 255;
        // Values above 100 become null, so 255 gives null and 87 gives 87.
        int? pct = present && st.BatteryLifePercent <= 100 ? st.BatteryLifePercent : null;
        // Zero or lower lifetimes give null.
        TimeSpan? remaining = st.BatteryLifeTime > 0 ? TimeSpan.FromSeconds(st.BatteryLifeTime) : null;

        int? design = null, full = null;
        if (present)
        {
            // A WMI failure leaves any capacity not yet read as null instead of failing the whole
            // read.
            try
            {
                // With several batteries each loop overwrites, so the last instance wins.
                using (var s = new ManagementObjectSearcher(@"root\wmi",
                    "SELECT DesignedCapacity FROM BatteryStaticData"))
                    foreach (ManagementObject o in s.Get())
                        design = Convert.ToInt32(o["DesignedCapacity"]);

                using var s2 = new ManagementObjectSearcher(@"root\wmi",
                    "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
                foreach (ManagementObject o in s2.Get())
                    full = Convert.ToInt32(o["FullChargedCapacity"]);
            }
            catch { }
        }
        // AC status 1 maps to true, 0 to false, anything else to null; the 8 bit of BatteryFlag
        // sets Charging.
        return new(present, pct,
            st.ACLineStatus == 1 ? true : st.ACLineStatus == 0 ? false : null,
            (st.BatteryFlag & 8) != 0, remaining, null, design, full);
    }
}
