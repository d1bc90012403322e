/*
 * Declares shell32 entry points for appbar messages and file icons, plus a wrapper that reads the
 * user notification state.
 */
using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>shell32.dll: appbars, file icons, notification state.</summary>
public static class Shell32
{
    /// <summary>
    /// CharSet.Unicode makes the two fixed strings inline UTF-16 buffers of 260 and 80 chars, so
    /// the struct's marshalled size is what gets passed as cbInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    public const uint SHGFI_ICON = 0x100;
    public const uint SHGFI_LARGEICON = 0x0;

    [DllImport("shell32.dll")] public static extern nint SHAppBarMessage(uint msg, ref APPBARDATA data);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern nint SHGetFileInfoW(string path, uint attributes, ref SHFILEINFO info, uint cbInfo, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern nint ExtractIconW(nint hInst, string exe, uint index);
    /// <summary>
    /// Only an HRESULT of 0 counts as success; NotificationState returns 0 instead of the out value
    /// for any other result.
    /// </summary>
    [DllImport("shell32.dll")] private static extern int SHQueryUserNotificationState(out int state);

    /// <summary>QUERY_USER_NOTIFICATION_STATE (3 = a Direct3D full-screen app); 0 when it cannot be read.</summary>
    public static int NotificationState() => SHQueryUserNotificationState(out int state) == 0 ? state : 0;
}
