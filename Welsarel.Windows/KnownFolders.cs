using System.Runtime.InteropServices;

namespace Welsarel.Windows;

/// <summary>Folders that <see cref="Environment.SpecialFolder"/> doesn't name.</summary>
public static class KnownFolders
{
    /// <summary>The user's Downloads folder, or null when Windows has none.</summary>
    public static string? Downloads
    {
        get
        {
            var id = new Guid("374DE290-123F-4565-9164-39C4925E467B"); // FOLDERID_Downloads
            int result = SHGetKnownFolderPath(ref id, 0, 0, out nint path);
            try { return result == 0 ? Marshal.PtrToStringUni(path) : null; }
            finally { Marshal.FreeCoTaskMem(path); }
        }
    }

    [DllImport("shell32.dll")]
    static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);
}
