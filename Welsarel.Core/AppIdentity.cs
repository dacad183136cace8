namespace Welsarel.Core;

/// <summary>
/// 운영체제가 보는 이름과 데이터 경로.
///
/// 경로는 사용자마다 다르므로 여기서는 '어느 이름과 폴더를 쓸지' 를 정할 뿐 실제 폴더를 만들지 않는다.
/// 만들기와 써 넣기는 부르는 쪽이 맡아 순서를 정할 수 있다.
/// </summary>
public sealed record AppIdentity(string Name, string RoamingFolder, string LocalFolder)
{
    /// <summary>
    /// 사용자별 표준 폴더를 이름으로 잇는다 — Roaming 은 로밍되는 설정, Local 은 기기마다 따로 두는 기록.
    /// </summary>
    public static AppIdentity ForCurrentUser(string name)
    {
        // Throws on null, empty or whitespace names, so neither folder can collapse onto the bare
        // ApplicationData or LocalApplicationData root.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Only builds paths; nothing is created on disk here, so callers decide when the folders
        // appear.
        return new(
            name,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), name));
    }

    /// <summary>활성 시간이 조각난 저널 — 기기마다 따로 두는 기록이라 Local 아래에 둔다</summary>
    public string JournalFolder => Path.Combine(LocalFolder, "journal");

    /// <summary>진단 로그도 기기마다 따로 두는 기록 아래에 둔다</summary>
    public string LogFolder => Path.Combine(LocalFolder, "logs");
}
