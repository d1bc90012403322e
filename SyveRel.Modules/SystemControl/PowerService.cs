/*
 * Lists and switches Windows power plans through powrprof, and reads and sets the power mode
 * overlay. Plans reads the active scheme GUID once, then enumerates schemes by index until the
 * call returns a nonzero code, marking the plan whose GUID equals the active one and naming each
 * through FriendlyName. SetPlan and SetOverlayMode return a display string instead of throwing:
 * the plan's or mode's name on success, the error code on failure. The overlay calls catch
 * EntryPointNotFoundException for when powrprof has no such export.
 */
using System.Runtime.InteropServices;

namespace SyveRel.Modules.SystemControl;

/// <summary>
/// Active is fixed when the list is built and is not updated when another plan is switched on.
/// </summary>
public sealed record PowerPlan(Guid Id, string Name, bool Active);

/// <summary>Power plans through the documented power scheme API, and the Windows 11 power mode (the overlay schemes Windows Settings uses).</summary>
public static class PowerService
{
    /// <summary>
    /// This access flag makes PowerEnumerate list power schemes instead of subgroups or settings.
    /// </summary>
    private const uint ACCESS_SCHEME = 16;

    [DllImport("powrprof.dll")] private static extern uint PowerEnumerate(nint root, nint schemeGuid, nint subGroup, uint accessFlags, uint index, ref Guid buffer, ref uint size);
    [DllImport("powrprof.dll", CharSet = CharSet.Unicode)] private static extern uint PowerReadFriendlyName(nint root, ref Guid scheme, nint subGroup, nint setting, char[]? buffer, ref uint size);
    [DllImport("powrprof.dll")] private static extern uint PowerGetActiveScheme(nint root, out nint scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveScheme(nint root, ref Guid scheme);
    [DllImport("powrprof.dll")] private static extern uint PowerGetEffectiveOverlayScheme(out Guid overlay);
    [DllImport("powrprof.dll")] private static extern uint PowerSetActiveOverlayScheme(Guid overlay);
    /// <summary>
    /// Frees the buffer that PowerGetActiveScheme allocates and returns through its pointer.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint mem);

    /// <summary>The power modes of Windows 11 Settings, by their overlay scheme.</summary>
    public static IReadOnlyList<(Guid Id, string Name)> Overlays { get; } =
    [
        (new Guid("961cc777-2547-4f9d-8174-7d86181b8a7a"), "Best power efficiency"),
        (Guid.Empty, "Balanced"),
        (new Guid("3af9b8d9-7c97-431d-ad78-34a8bfea439f"), "Better performance"),
        (new Guid("ded574b5-45a0-4f42-8737-46345c09c238"), "Best performance")
    ];

    public static List<PowerPlan> Plans()
    {
        var list = new List<PowerPlan>();
        Guid active = Guid.Empty;
        // The GUID is copied out of the native buffer before the buffer is freed. If the call
        // fails, active stays Guid.Empty.
        if (PowerGetActiveScheme(0, out nint p) == 0) { active = Marshal.PtrToStructure<Guid>(p); LocalFree(p); }
        // The index counts up from 0 until a nonzero return. With three schemes, indices 0 to 2
        // succeed, index 3 fails, and the list holds three plans.
        for (uint i = 0; ; i++)
        {
            var id = Guid.Empty;
            // size is an in/out parameter, so it is reset to the size of a GUID on every pass.
            uint size = (uint)Marshal.SizeOf<Guid>();
            if (PowerEnumerate(0, 0, 0, ACCESS_SCHEME, i, ref id, ref size) != 0) break;
            list.Add(new PowerPlan(id, FriendlyName(id), id == active));
        }
        return list;
    }

    private static string FriendlyName(Guid id)
    {
        uint size = 0;
        // The first call passes no buffer and only reads the required size, in bytes, into size.
        PowerReadFriendlyName(0, ref id, 0, 0, null, ref size);
        // The size is in bytes and chars are two bytes, plus one spare char. Example: 28 bytes
        // gives 14 + 1 = 15 chars.
        var buf = new char[size / 2 + 1];
        // Trailing null chars are trimmed; if the read fails, the GUID's text stands in as the
        // name.
        return PowerReadFriendlyName(0, ref id, 0, 0, buf, ref size) == 0 ? new string(buf).TrimEnd('\0') : id.ToString();
    }

    /// <summary>Activates a plan; returns its name or why it failed.</summary>
    public static string SetPlan(Guid id)
    {
        uint err = PowerSetActiveScheme(0, ref id);
        // A nonzero result is a Win32 error code and is shown as it is.
        return err == 0 ? FriendlyName(id) : $"failed (error {err})";
    }

    /// <summary>The power mode in effect; null where Windows has no power modes.</summary>
    public static Guid? CurrentOverlay()
    {
        // A nonzero result also gives null, the same as a Windows without the export.
        try { return PowerGetEffectiveOverlayScheme(out Guid g) == 0 ? g : null; }
        catch (EntryPointNotFoundException) { return null; }
    }

    public static string SetOverlayMode(Guid id)
    {
        try
        {
            uint err = PowerSetActiveOverlayScheme(id);
            // A GUID missing from Overlays makes FirstOrDefault return the default tuple, whose
            // Name is null, so the GUID's text is shown instead.
            return err == 0 ? Overlays.FirstOrDefault(o => o.Id == id).Name ?? id.ToString() : $"failed (error {err})";
        }
        catch (EntryPointNotFoundException) { return "unsupported on this version of Windows"; }
    }
}
