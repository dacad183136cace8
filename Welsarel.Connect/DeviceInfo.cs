/*
 * Builds the device fields sent with each request: a stable hashed id, a clipped machine name and
 * a Windows label. The id seed is the registry MachineGuid, else a GUID saved once in device.txt,
 * else the machine name. The OS label falls back to the runtime version string if the registry
 * can't be read.
 */
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Text;

namespace Welsarel.Connect;

public sealed record DeviceInfo(string Id, string PcName, string Os)
{
    public static DeviceInfo Current(string appName, string fallbackFolder) =>
        new(MakeId(appName, Seed(fallbackFolder)), Clip(Environment.MachineName, 64), OsName());

    /// <summary>
    /// Hashes the seed together with the app name, so different apps get different ids, and keeps
    /// the first 32 of the 64 hex characters.
    /// </summary>
    public static string MakeId(string appName, string seed) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(appName + ":" + seed))).Substring(0, 32);

    private static string Seed(string fallbackFolder)
    {
        try
        {
            using RegistryKey? hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0)
                return guid;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
         or IOException) { }

        // MachineGuid가 없을 때의 폴백 — 한 번 만들어 재사용합니다.
        string path = Path.Combine(fallbackFolder, "device.txt");
        try
        {
            if (File.Exists(path))
            {
                // An empty or whitespace-only file is not used; a new GUID is written over it.
                string saved = File.ReadAllText(path).Trim();
                if (saved.Length > 0)
                    return saved;
            }
            Directory.CreateDirectory(fallbackFolder);
            string fresh = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, fresh);
            return fresh;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Environment.MachineName;
        }
    }

    internal static string OsName()
    {
        try
        {
            using RegistryKey? hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing or non-numeric registry value falls back to the runtime's build number.
            int build = int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int parsed)
                ? parsed
                : Environment.OSVersion.Version.Build;
            string version = (key?.GetValue("DisplayVersion") as string ?? key?.GetValue("ReleaseId") as string) ?? "";
            // Builds from 22000 up are labeled 11, so build 22631 with "23H2" gives "Windows 11
            // 23H2 (22631)". With no version text, Trim removes the trailing space.
            return Clip($"Windows {(build >= 22000 ? 11 : 10)} {version}".Trim() + $" ({build})", 64);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
         or IOException)
        {
            return Clip(Environment.OSVersion.VersionString, 64);
        }
    }

    private static string Clip(string s, int max) => s.Length > max ? s[..max] : s;
}
