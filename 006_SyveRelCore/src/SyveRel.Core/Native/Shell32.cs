using System.Runtime.InteropServices;

namespace SyveRel.Core.Native;

/// <summary>shell32.dll: appbars, file icons, notification state.</summary>
public static class Shell32
{
    [DllImport("shell32.dll")] public static extern nint SHAppBarMessage(uint msg, ref APPBARDATA data);
}
