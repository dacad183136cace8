using Welsarel.Core;

namespace Mup.Core;

/// <summary>
/// Mup 의 자기 정체 — SDK 의 AppIdentity 로 %APPDATA%\mup\ 을 정한다.
/// </summary>
public static class MupIdentity
{
    /// <summary>
    /// This name fixes the per-user folder, so changing it moves where rules and settings are
    /// looked for.
    /// </summary>
    public const string Name = "mup";
    public static AppIdentity Current { get; } = AppIdentity.ForCurrentUser(Name);

    /// <summary>규칙 파일이 놓일 자리.</summary>
    public static string RulesPath => Path.Combine(Current.RoamingFolder, "rules.json");
}
