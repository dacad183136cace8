namespace Welsarel.Update;

/// <summary>제어판·설정 ▸ 앱 ▸ 설치된 앱(appwiz.cpl)에 줄 하나로 보일 정보. HelpLink는 없어도 된다.</summary>
public sealed record AppEntry(string DisplayName, string Publisher, string Version, string? HelpLink = null);
