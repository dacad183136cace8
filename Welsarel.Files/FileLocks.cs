using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Welsarel.Files;

public static class FileLocks
{
    /// <summary>True if another process has the file open.</summary>
    public static bool InUse(string path)
    {
        const uint DeleteAccess = 0x10000;
        const uint Share = (uint)(FileShare.Read | FileShare.Write | FileShare.Delete);
        const uint OpenExisting = 3;
        // Asking for delete access while sharing everything fails only if an open handle refuses
        // delete sharing. The reparse flag opens a link itself, not its target.
        const uint OpenReparsePoint = 0x200000;
        using SafeFileHandle h = Native.CreateFile(
            path, DeleteAccess, Share, IntPtr.Zero, OpenExisting,
            OpenReparsePoint, IntPtr.Zero);
        if (!h.IsInvalid) return false;
        // ERROR_SHARING_VIOLATION | ERROR_LOCK_VIOLATION: somebody holds it privately.
        // Any other failure, such as a missing file, reports false.
        return Marshal.GetLastPInvokeError() is 32 or 33;
    }
}
