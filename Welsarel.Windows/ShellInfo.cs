using System.Runtime.InteropServices;

namespace Welsarel.Windows;

/// <summary>What the shell says about a file.</summary>
public static class ShellInfo
{
    /// <summary>The shell's type name of a file, as Explorer shows it ("PDF Document"); null when it has none.</summary>
    public static string? TypeName(string path)
    {
        var info = new SHFILEINFO();
        if (SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), 0x400 /*SHGFI_TYPENAME*/) == 0) return null;
        return string.IsNullOrEmpty(info.szTypeName) ? null : info.szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
}
