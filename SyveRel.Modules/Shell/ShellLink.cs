/*
 * Reads the target path of a shortcut file. It creates the shell link COM object, loads the file
 * through its IPersistFile interface, then asks IShellLinkW for the path. Any exception yields
 * null, and the object is released on every path once it exists.
 */
using System;
using System.Runtime.InteropServices;

namespace SyveRel.Modules.Shell;

/// <summary>Minimal .lnk target read via IPersistFile + IShellLinkW.</summary>
public static partial class ShellLink
{
    public static string? Target(string lnk)
    {
        IShellLinkW? sl = null;
        try
        {
            // Creating the ComImport class instantiates CLSID_ShellLink through COM. The cast via
            // object obtains the interface through QueryInterface.
            sl = (IShellLinkW)(object)new CShellLink();
            ((IPersistFile)(object)sl).Load(lnk, 0);
            // The buffer holds 1024 characters, and its capacity is passed as the cch limit.
            var sb = new System.Text.StringBuilder(1024);
            sl.GetPath(sb, sb.Capacity, 0, 0);
            // An empty path is reported as null rather than as an empty string.
            return sb.Length > 0 ? sb.ToString() : null;
        }
        catch { return null; }
        finally { if (sl != null) Marshal.ReleaseComObject(sl); }
    }

    /// <summary>CLSID_ShellLink.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink { }

    /// <summary>
    /// Calls go through the vtable by slot, so the members must keep COM's declared order.
    /// GetClassID and IsDirty are declared only so that Load lands in the right slot.
    /// </summary>
    [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid c);
        /// <summary>
        /// PreserveSig keeps S_FALSE from being treated as success-with-no-value or as an
        /// exception.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string file, int mode);
    }

    /// <summary>
    /// Only GetPath is called, but every earlier method stays declared in order so that the slot
    /// offsets match IShellLinkW.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out][MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int cch, nint fd, int flags);
        void GetIDList(out nint ppidl); void SetIDList(nint pidl);
        void GetDescription([Out][MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int cch);
        void SetDescription(string name);
        void GetWorkingDirectory([Out][MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int cch);
        void SetWorkingDirectory(string dir);
        void GetArguments([Out][MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int cch);
        void SetArguments(string args);
    }
}
