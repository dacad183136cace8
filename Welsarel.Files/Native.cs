/*
 * Imports CreateFileW and GetVolumePathNameW from kernel32 as Unicode calls; after a failure, the
 * Win32 error code they leave can be read.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Welsarel.Files;

static class Native
{
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFile(string fileName, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);

    /// <summary>
    /// length is the size of volumePath in chars. The call fills that array with the volume root
    /// and returns false on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetVolumePathName(string fileName, [Out] char[] volumePath, uint length);
}
