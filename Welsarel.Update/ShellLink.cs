/*
 * Creates and reads Windows .lnk shortcuts through the shell's COM link object, which is declared
 * here with only as much of its interface as these calls need. Each call makes a fresh object,
 * uses it as IShellLinkW for the fields and as IPersistFile for the file, and releases it in
 * finally whether the work succeeded or threw.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Welsarel.Update;

/// <summary>.lnk 바로가기 — 쉘의 IShellLinkW 와 IPersistFile 로 만들고 읽는다.</summary>
public static class ShellLink
{
    public static void Create(string lnk, string target, string description, string arguments)
    {
        var link = (IShellLinkW)new CShellLink();
        try
        {
            link.SetPath(target);
            // GetDirectoryName gives null for a root target, and that becomes an empty working
            // directory.
            link.SetWorkingDirectory(Path.GetDirectoryName(target) ?? "");
            link.SetDescription(description);
            link.SetArguments(arguments);
            // GetFullPath comes first so that a bare name such as x.lnk still yields a folder. The
            // folder must exist before Save writes the file.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnk))!);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }

    /// <summary>바로가기가 가리키는 경로 — 읽을 수 없는 바로가기는 null.</summary>
    public static string? TargetOf(string lnk)
    {
        var link = (IShellLinkW)new CShellLink();
        try
        {
            ((IPersistFile)link).Load(lnk, 0);
            var path = new StringBuilder(1024);
            // GetPath writes at most Capacity chars. No find data is requested (zero pointer) and
            // the flags are 0.
            link.GetPath(path, path.Capacity, 0, 0);
            return path.Length > 0 ? path.ToString() : null;
        }
        catch (COMException) { return null; }
        finally { Marshal.ReleaseComObject(link); }
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class CShellLink { }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, nint findData, uint flags);
        /// <summary>
        /// These placeholders are never called. For an IUnknown interface, declaration order fixes
        /// each method's vtable slot, so they keep SetPath and the other setters at their true
        /// positions.
        /// </summary>
        void _GetIDList(); void _SetIDList(); void _GetDescription();
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void _GetWorkingDirectory();
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void _GetArguments();
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void _GetHotkey(); void _SetHotkey(); void _GetShowCmd(); void _SetShowCmd();
        void _GetIconLocation(); void _SetIconLocation(); void _SetRelativePath(); void _Resolve();
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
