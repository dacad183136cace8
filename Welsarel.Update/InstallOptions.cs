namespace Welsarel.Update;

/// <summary>앱마다 하나씩 쥐는 값. 테스트는 *Folder를 넘겨 자리를 가른다.</summary>
public sealed record InstallOptions(string App, string ShortcutName, string ShortcutDescription,
    string? ProgramsFolder = null, string? StartMenuFolder = null, string? DesktopFolder = null)
{
    /// <summary>설치 자리 — ProgramsFolder(기본은 %LOCALAPPDATA%\Programs) 아래의 App 폴더.</summary>
    public string Folder => Path.Combine(ProgramsFolder
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs"), App);

    /// <summary>
    /// For example, App "Foo" gives %LOCALAPPDATA%\Programs\Foo\Foo.exe. The file name always
    /// follows App.
    /// </summary>
    public string ExePath => Path.Combine(Folder, App + ".exe");
    /// <summary>
    /// This is the per-user Start menu Programs folder, so no admin rights are needed.
    /// </summary>
    public string StartMenu => StartMenuFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs);
    public string Desktop => DesktopFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
}
