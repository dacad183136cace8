using Microsoft.Win32;

namespace Welsarel.Update;

/// <summary>설치된 앱 표시 — Uninstall 키에 이름·버전·게시자·아이콘·제거 명령을 적고 지운다. 값은 HKCU라 관리자 권한이 없고, 앱마다 키가 달라 서로 건드리지 않는다.</summary>
public static class AppRegistry
{
    public const string UninstallRoot = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>제거 명령에 붙일 표식 인수. 쉘이 이 인수로 프로그램을 띄우면 청소로 들어간다.</summary>
    public const string UninstallArgument = "--uninstall";

    /// <param name="root">키가 놓일 자리 — 기본은 HKCU\Software\...\Uninstall. 테스트가 자기 키만 건드리도록 다른 곳을 넘긴다.</param>
    public static void Register(InstallOptions o, AppEntry e, string root = UninstallRoot)
    {
        using RegistryKey k = Registry.CurrentUser.CreateSubKey(root + @"\" + o.App, writable: true)!;
        k.SetValue("DisplayName", e.DisplayName);
        k.SetValue("DisplayVersion", e.Version);
        k.SetValue("Publisher", e.Publisher);
        // The ",0" suffix selects the first icon resource inside the exe.
        k.SetValue("DisplayIcon", o.ExePath + ",0");
        k.SetValue("InstallLocation", o.Folder);
        // The exe path is quoted so an install folder containing spaces still parses as one path
        // before the flag.
        k.SetValue("UninstallString", "\"" + o.ExePath + "\" " + UninstallArgument);
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        if (File.Exists(o.ExePath))
        {
            // The size is stored in KB and clamped to int because a DWord cannot hold more. A 5 MB
            // exe gives 5120.
            k.SetValue("EstimatedSize",
                (int)Math.Min(int.MaxValue, new FileInfo(o.ExePath).Length / 1024), RegistryValueKind.DWord);
        }
        if (k.GetValue("InstallDate") is null)
            // 처음 설치한 날만 적는다 — 갱신마다 오늘로 바꾸면 처음 설치한 날을 잃는다.
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        if (!string.IsNullOrEmpty(e.HelpLink))
            k.SetValue("URLInfoAbout", e.HelpLink);
    }

    /// <summary>하위 키까지 지운다 — 제거의 청소와 테스트가 쓴다. 없으면 말없이 넘어간다(멱등).</summary>
    public static void Unregister(InstallOptions o, string root = UninstallRoot) =>
        Registry.CurrentUser.DeleteSubKeyTree(root + @"\" + o.App, throwOnMissingSubKey: false);

    /// <summary>검산용 — null이면 키가 없다. 값들은 문자열·숫자가 있는 그대로(EstimatedSize는 int, InstallDate는 yyyyMMdd).</summary>
    public static IReadOnlyDictionary<string, object?>? Read(InstallOptions o, string root = UninstallRoot)
    {
        using RegistryKey? k = Registry.CurrentUser.OpenSubKey(root + @"\" + o.App);
        // A missing key yields null rather than an empty dictionary, so callers can tell "not
        // registered" from "no values".
        return k?.GetValueNames().ToDictionary(n => n, k.GetValue);
    }
}
