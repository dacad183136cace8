/*
 * Holds the user's preferences, window placement and auto-tidy settings as JSON properties in
 * settings.json under the current identity's roaming folder. Load also reports whether the file
 * had to be repaired, and the JsonIgnore properties derive checked values without being saved.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Mup.Core.Layout;
using Welsarel.Core;

namespace Mup.Core;

/// <summary>
/// Mup 의 %APPDATA% 설정 — settings.json.
/// </summary>
public sealed class MupSettings
{
    // 팔레트(선호)
    public string Language { get; set; } = "auto";
    public string Theme { get; set; } = "dark";
    public ScreenMode ScreenMode { get; set; } = ScreenMode.Selected;
    public IconOrder IconOrder { get; set; } = IconOrder.Type;
    public bool IncludeShortcuts { get; set; } = true;

    public const int UpdateCheckMinutesDev = 10;
    public int UpdateCheckMinutes { get; set; } = UpdateCheckMinutesDev;

    // 창 자리
    public int[]? Monitor { get; set; }
    public int[]? FolderMonitor { get; set; }
    public FolderPlace? FolderPlace { get; set; }
    public int[]? FolderArea { get; set; }
    public string? Source { get; set; }
    public List<string>? Places { get; set; }
    public int[]? Window { get; set; }
    public bool RailOpen { get; set; }
    public DateFolders DateFolders { get; set; }
    public List<string>? AutoPlaces { get; set; }
    public AutoTiming AutoTiming { get; set; }

    public DateTimeOffset? AutoFrom { get; set; }

    public bool ShowPinned { get; set; }
    public bool ExcludeExampleOffered { get; set; }
    public bool Tray { get; set; }
    public bool StartWithWindows { get; set; }
    public bool TrayHintShown { get; set; }
    public DisplayChange DisplayChange { get; set; }

    /// <summary>
    /// Clamped to between one minute and one day, so 0 becomes 1 minute and 2000 becomes 1440
    /// minutes.
    /// </summary>
    [JsonIgnore] public TimeSpan UpdateCheckEvery
        => TimeSpan.FromMinutes(Math.Clamp(UpdateCheckMinutes, 1, 24 * 60));

    /// <summary>
    /// Needs exactly four entries with positive width and height at indexes 2 and 3, so [0,0,800,0]
    /// yields null.
    /// </summary>
    [JsonIgnore] public Box? Area => FolderArea is { Length: 4 } a && a[2] > 0 && a[3] > 0 ? new Box(a[0], a[1], a[2], a[3]) : null;

    /// <summary>
    /// 설정이 놓일 자리 — id 의 로밍 폴더(<c>settings.json</c>).
    /// </summary>
    public static string PathOf(AppIdentity id) => Path.Combine(id.RoamingFolder, "settings.json");

    /// <summary>
    /// 로밍 settings.json 을 읽는다.
    /// </summary>
    public static (MupSettings Value, bool Repaired) Load() => JsonSettings.Load<MupSettings>(PathOf(MupIdentity.Current));

    /// <summary>
    /// Writes to the same path that Load reads.
    /// </summary>
    public void Save() => JsonSettings.Save(PathOf(MupIdentity.Current), this);
}
