/*
 * Runs the main window of a desktop app that moves files from chosen folders into rule-named
 * subfolders, arranges desktop icons, and hosts a web page that it talks to through JSON messages.
 * The page sends commands into OnMessage. These either edit the rule book through EditRules and
 * SetRules, change settings through SaveSettings, or start sorting, undoing, layout restoring and
 * arranging. Each view is built as an anonymous object and sent with base.Post. _phase is shared
 * by all of these: Busy blocks new work and main-view updates, and Done keeps a result view on
 * screen. _autoHold and _autoTask keep automatic background moves from overlapping a manual sort
 * or undo. The constructor loads rules and settings and hooks events, and the page's "ready"
 * message then triggers the first init, the first main view and the update checks.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Welsarel.Core;
using Welsarel.Connect;
using Welsarel.Files;
using Welsarel.Update;
using Welsarel.Windows;
using Mup.Core;
using Mup.Core.Rules;
using Microsoft.Win32;
using Mup.Core.Layout;
using MenuItemDef = Welsarel.Core.MenuItemDef;

namespace Mup.App;

/// <summary>
/// Public members here are the actions and Can* gates that MupUi.Register(this) hooks up as
/// commands. The private members build the views and run the moves behind them.
/// </summary>
public sealed class MainForm : WebWindow, IMupActions
{
    /// <summary>
    /// Passed straight to the WebWindow base constructor and used nowhere else here.
    /// </summary>
    const bool Dev = false;
    static readonly bool Preview = false;
    /// <summary>
    /// Only mirrors Preview. When it is true, WindowTitle appends the app.debug text to the title.
    /// </summary>
    static readonly bool NotRelease = Preview;
    /// <summary>
    /// Handed to the WebWindow base constructor together with PaperDark.
    /// </summary>
    static readonly Color Paper = Color.FromArgb(247, 248, 247);
    static readonly Color PaperDark = Color.FromArgb(30, 32, 31);
    /// <summary>
    /// Given in logical units. FitMinimumSize and FitMinimumSizeOnDpi scale it with
    /// LogicalToDeviceUnits, so the minimum stays the same physical size after a DPI change.
    /// </summary>
    static readonly Size MinSize = new Size(480, 360);
    // OS 언어와 따로 노는 날짜·숫자 형식이 필요한 곳이 있어 고정해 둔다.
    static readonly System.Globalization.CultureInfo KoCulture = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
    static readonly System.Globalization.CultureInfo EnCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Throttle for the Activated handler that StartUpdates adds. Bringing the window forward only
    /// triggers a new check when more than this has passed since _lastCheck.
    /// </summary>
    static readonly TimeSpan CheckOnActivate = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Keyed by place path with a case-insensitive comparer. It holds only places watched for quiet
    /// files, stays empty in FivePm timing, and is disposed in OnWindowClosed.
    /// </summary>
    readonly Dictionary<string, FolderWatch> _watches;
    /// <summary>
    /// Exists only while at least one automatic place is on. SyncWatches creates and disposes it.
    /// </summary>
    System.Windows.Forms.Timer? _autoTimer;
    /// <summary>
    /// The thread-pool task of the most recent RunAuto call. HoldAutoAsync awaits it, and
    /// AutoTickAsync refuses to start while it is still running.
    /// </summary>
    Task? _autoTask;
    /// <summary>
    /// Counter rather than flag, so overlapping holds from a sort and an undo each need their own
    /// ReleaseAuto before automatic moves resume.
    /// </summary>
    int _autoHold;
    /// <summary>
    /// Keys of files already moved automatically, or restored by undo, so the automatic pass never
    /// moves them again. It stays null until the first tick or undo loads it from the automatic
    /// journals.
    /// </summary>
    HashSet<string>? _autoSeen;
    /// <summary>
    /// After each automatic run, only this many automatic journals are kept, and LoadAutoSeen can
    /// only rebuild keys from those.
    /// </summary>
    const int AutoJournalKeep = 100;
    const int TitleBarHeight = 48;
    readonly Commands _commands;
    readonly MupSettings _settings;
    /// <summary>
    /// Replaced as a whole on every edit. The previous instance goes onto _rulesBack so undo can
    /// swap it back.
    /// </summary>
    RuleBook _rules;
    /// <summary>
    /// Shown on the main view only in the Ready phase. A broken settings or rules file at start and
    /// a failed update set it, and a finished sort clears it.
    /// </summary>
    string? _notice;
    Phase _phase;
    /// <summary>
    /// The outcome view of the last sort or undo, shown while _phase is Done. It is null whenever
    /// no such view should be shown.
    /// </summary>
    View? _result;
    /// <summary>
    /// Only the values "settings", "places", "monitors" and "history" are acted on, when the page
    /// reports ready.
    /// </summary>
    readonly string? _openAtStart;
    SingleInstance? _instance;
    /// <summary>
    /// When true, the ready handler signals the handshake that the older process in UpdateAsync is
    /// waiting on.
    /// </summary>
    readonly bool _updated;
    /// <summary>
    /// Serialized JSON of the last main view posted. PostMain skips a post that would be identical.
    /// Setting this to null forces the next post through.
    /// </summary>
    string? _lastMain;
    /// <summary>
    /// Window state saved by StepAsideAsync before minimizing, so a maximized window comes back
    /// maximized.
    /// </summary>
    FormWindowState _stateBeforeAside;
    /// <summary>
    /// History ids with this prefix name a journal in the automatic journal folder. Ids without it
    /// name one in the manual folder.
    /// </summary>
    const string AutoPrefix = "auto/";
    const int LayoutsKept = 10;
    /// <summary>
    /// Display bounds last seen. DisplaysSettledAsync compares against it to tell a real monitor
    /// change from a settings event that changed nothing.
    /// </summary>
    IReadOnlyList<Box> _displays;
    readonly System.Windows.Forms.Timer _displayTimer;
    readonly System.Windows.Forms.Timer _layoutTimer;
    /// <summary>
    /// _rulesBack and _rulesForward are undo and redo stacks of whole rule books, with the newest
    /// entry at the end. SetRules caps _rulesBack at RulesHistory.
    /// </summary>
    readonly List<RuleBook> _rulesBack;
    readonly List<RuleBook> _rulesForward;
    const int RulesHistory = 100;
    (int Line, string Text, bool Pattern)? _selectedItem;
    int? _selectedFolder;
    /// <summary>
    /// Problem text for the settings page. SaveSettings clears it right after posting, so it
    /// appears in exactly one settings view.
    /// </summary>
    string? _placeProblem;
    string? _selectedPlace;
    /// <summary>
    /// Sentinel rule line. Messages and selections that carry it target the exclude list instead of
    /// a rule.
    /// </summary>
    const int ExcludeLine = -1;
    string? _selectedFile;
    string? _selectedFilePath;
    /// <summary>
    /// Full paths listed in the last preview. OpenSelectedFile opens only paths found here.
    /// </summary>
    HashSet<string>? _previewPaths;
    NotifyIcon? _tray;
    bool _startInTray;
    /// <summary>
    /// Set by Quit so OnWindowClosing closes for real instead of hiding to the tray.
    /// </summary>
    bool _quitting;
    ReadyUpdate? _update;
    /// <summary>
    /// True once UpdateAsync has swapped the executable. It blocks further update checks, the
    /// hide-to-tray path and the saving of bounds while closing.
    /// </summary>
    bool _handedOver;
    /// <summary>
    /// Created on first use inside Task.Run in CheckUpdateAsync, so building the updater never runs
    /// on the UI thread.
    /// </summary>
    readonly Lazy<Updater> _updater;
    System.Windows.Forms.Timer? _updateTimer;
    DateTime _lastCheck;
    /// <summary>
    /// Guards CheckUpdateAsync against re-entry from the timer, activation and manual checks
    /// running at once.
    /// </summary>
    bool _checking;

    /// <summary>
    /// Saved window bounds are used only when settings.Window holds exactly four numbers. Any other
    /// shape lets the base class choose its own bounds.
    /// </summary>
    public MainForm(MupSettings settings, bool repaired, string? open, SingleInstance? instance, bool updated, bool tray)
        : base(typeof(MainForm).Assembly, Path.Combine(MupIdentity.Current.LocalFolder, "webview"), Paper, PaperDark,
            settings.Window is [var x, var y, var width, var height] ? new Rectangle(x, y, width, height) : null,
            Dev, TitleBarHeight, ThemeOf(settings.Theme))
    {
        _settings = settings;
        _openAtStart = open;
        _instance = instance;
        _updated = updated;
        _startInTray = tray;
        _watches = new(StringComparer.OrdinalIgnoreCase);
        _rulesBack = [];
        _rulesForward = [];
        // Seeded with the current displays so the first display-change event is compared against
        // the layout at start.
        _displays = CurrentDisplays();
        // Display events come in bursts; the work waits until they have been quiet this long.
        _displayTimer = new() { Interval = 2000 };
        // Every ten minutes this timer saves an "auto" icon snapshot unless a sort or restore is
        // running.
        _layoutTimer = new() { Interval = (int)TimeSpan.FromMinutes(10).TotalMilliseconds };
        _updater = new(MupInstall.Updater);
        (_rules, var origin) = RulesStore.LoadOrCreate(T.Name);
        // A non-null result from WithExample is a rule book with the example added. It is saved
        // and adopted as _rules.
        if (RulesStore.WithExample(_rules, _settings.ExcludeExampleOffered, T.Name) is { } example) RulesStore.Save(_rules = example);
        // The flag is set and saved whatever WithExample returned, so every later start passes
        // true.
        if (!_settings.ExcludeExampleOffered)
        {
            _settings.ExcludeExampleOffered = true;
            _settings.Save();
        }
        if (repaired) _notice = T["notice.settings"];
        // Assigned after the settings notice, so a broken rules file wins when both apply.
        if (origin == RulesStore.Origin.Broken) _notice = T["notice.rules"];
        // Builds the command table that Can(), the page menus and the tray menu all read.
        _commands = MupUi.Register(this);
        Text = WindowTitle();
        Load += FitMinimumSize;
        DpiChanged += FitMinimumSizeOnDpi;
        Activated += RefreshOnActivated;
        Shown += HideIfStartingInTray;
        FormClosing += OnWindowClosing;
        FormClosed += OnWindowClosed;
        // SyncWatches runs last, after settings and places are loaded, so automatic tidying starts
        // with the saved places and timing.
        WatchDisplays();
        SetUpTray();
        Listen();
        SyncWatches();
    }

    // ------------------------------------------------------------------
    // 자동 정리.
    //
    // 켜 둔 곳마다 지켜보다 한동안 조용해진 파일을 규칙대로 옮기거나, 오후 다섯 시
    // 방식이면 그 사이에 들어온 파일을 한꺼번에 옮긴다. 쓰는 중인 파일은 건너뛰고,
    // 이미 옮겼거나 되돌린 파일은 자동 정리 기록으로 걸러 다시 옮기지 않는다.
    // ------------------------------------------------------------------

    static string AutoJournalFolder => Path.Combine(MupIdentity.Current.JournalFolder, "auto");

    /// <summary>
    /// False when no automatic places were ever saved.
    /// </summary>
    bool AutoOn(string place) => _settings.AutoPlaces?.Any(p => Places.Same(p, place)) ?? false;

    /// <summary>
    /// Enabled places that also still exist on disk. A missing folder drops out without being
    /// removed from settings.
    /// </summary>
    List<string> AutoPlacesNow() => PlaceList().Where(p => AutoOn(p) && Directory.Exists(p)).ToList();

    /// <summary>
    /// Turns automatic tidying on or off for one place. The path must match a current place. Any
    /// existing entries for it are removed first, so turning it on twice never adds a duplicate.
    /// </summary>
    void SetAuto(string path, bool on)
    {
        string? place = PlaceList().FirstOrDefault(p => Places.Same(p, path));
        if (place is null) return;
        (_settings.AutoPlaces ??= []).RemoveAll(p => Places.Same(p, place));
        if (on)
        {
            // AutoFrom marks where the evening batch starts looking. When the first place is
            // turned on it becomes now, so files that were already there are not swept up.
            if (_settings.AutoPlaces.Count == 0 || _settings.AutoFrom is null)
                _settings.AutoFrom = DateTimeOffset.Now;
            _settings.AutoPlaces.Add(place);
            // Turning automatic tidying on forces the tray on, and startup too where allowed, so
            // tidying keeps running with the window closed. Turning it off leaves both as they
            // are.
            _settings.Tray = true;
            if (MupInstall.CanStartup) _settings.StartWithWindows = true;
        }
        // ApplyTraySettings also saves settings, so the place list change is persisted before the
        // watches are rebuilt.
        ApplyTraySettings();
        SyncWatches();
    }

    /// <summary>
    /// Only a switch into FivePm from another timing resets AutoFrom to now, so the first evening
    /// batch covers files that arrive after the switch. Switching between minute timings keeps
    /// AutoFrom.
    /// </summary>
    void SetAutoTiming(AutoTiming timing)
    {
        if (timing == AutoTiming.FivePm && _settings.AutoTiming != AutoTiming.FivePm)
            _settings.AutoFrom = DateTimeOffset.Now;
        _settings.AutoTiming = timing;
        SaveSettings();
        SyncWatches();
    }

    /// <summary>
    /// Brings the folder watches and the tick timer in line with settings. It disposes watches no
    /// longer wanted, retunes the quiet period on the rest, and creates watches for new places. The
    /// timer runs whenever any place is on, in every timing mode.
    /// </summary>
    void SyncWatches()
    {
        List<string> places = AutoPlacesNow();
        // FivePm needs no watchers, because EveningAsync scans whole folders when the batch is
        // due. An empty list here disposes every watch.
        List<string> want = _settings.AutoTiming == AutoTiming.FivePm ? new List<string>() : places;
        TimeSpan quiet = AutoTidy.QuietFor(_settings.AutoTiming);
        foreach (string gone in _watches.Keys.Where(k => !want.Any(w => Places.Same(w, k))).ToList())
        {
            _watches[gone].Dispose();
            _watches.Remove(gone);
        }
        // Existing watches take on the new quiet period, for example after switching from Minutes1
        // to Minutes10.
        foreach (FolderWatch watch in _watches.Values) watch.Quiet = quiet;
        foreach (string path in want.Where(p => !_watches.Keys.Any(k => Places.Same(k, p))))
        {
            // A folder that cannot be watched is skipped silently. It is retried on the next
            // SyncWatches because it is still missing from _watches.
            try { _watches[path] = new FolderWatch(path, quiet, null); }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
        // The timer is created once and ticks every five seconds on the UI thread.
        if (places.Count > 0 && _autoTimer is null)
        {
            _autoTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            _autoTimer.Tick += async (_, _) => await AutoTickAsync();
            _autoTimer.Start();
            return;
        }
        // With no places left, the timer is dropped, and the next place turned on creates a fresh
        // one.
        if (places.Count == 0 && _autoTimer is not null)
        {
            _autoTimer.Dispose();
            _autoTimer = null;
        }
    }

    /// <summary>
    /// Skips the tick while a manual sort or undo holds automatic moves, while the window is Busy,
    /// while the previous automatic run is still going, or when there are no rules. Otherwise it
    /// runs the batch or watch pass for the current timing.
    /// </summary>
    async Task AutoTickAsync()
    {
        if (_autoHold > 0 || _phase == Phase.Busy || _autoTask is { IsCompleted: false }) return;
        RuleSet rules = _rules.Read();
        if (rules.Rules.Count == 0) return;
        // Loaded lazily here, so a run with automatic tidying off never reads the automatic
        // journals.
        _autoSeen ??= LoadAutoSeen();
        bool moved = _settings.AutoTiming == AutoTiming.FivePm ? await EveningAsync(rules) : await WatchedAsync(rules);
        // The page is refreshed only when something moved and the window is visible. While hidden
        // in the tray, the next open picks up the change.
        if (moved && Visible)
        {
            if (_phase == Phase.Ready) ShowMain();
            base.Post(HistoryView());
        }
    }

    /// <summary>
    /// Iterates over a copy because the await inside the loop lets UI messages run, and SyncWatches
    /// could change _watches mid-loop. Changing a Dictionary during enumeration throws.
    /// </summary>
    async Task<bool> WatchedAsync(RuleSet rules)
    {
        bool moved = false;
        foreach ((string place, FolderWatch watch) in _watches.ToList())
        {
            // Checked before each place because a manual sort may have started during the previous
            // place's await.
            if (_autoHold > 0 || _phase == Phase.Busy) break;
            var ready = new List<ScannedFile>();
            // TakeQuiet hands over the paths that have been quiet long enough. The scan turns them
            // into ScannedFile entries, with the app's own executable passed as the path to leave
            // out.
            foreach (ScannedFile file in FolderScanner.ScanFiles(watch.TakeQuiet(), Environment.ProcessPath))
            {
                if (_autoSeen!.Contains(AutoTidy.Key(file))) continue;
                // A locked file is put back into its watch, so it returns after another quiet
                // period instead of being dropped.
                if (FileLocks.InUse(file.FullPath)) watch.Add(file.FullPath);
                else ready.Add(file);
            }
            // Files planned but not moved go back into the same watch for a later pass.
            moved |= await MoveAutoAsync(rules, place, ready, file => watch.Add(file.FullPath));
        }
        return moved;
    }

    /// <summary>
    /// Moves every file that arrived in the window from AutoFrom up to the due time returned by
    /// EveningDue, for all enabled places. AutoFrom is then advanced to that due time, or to just
    /// before the earliest file that had to wait.
    /// </summary>
    async Task<bool> EveningAsync(RuleSet rules)
    {
        DateTimeOffset now = DateTimeOffset.Now;
        // Returns early when no start point is stored or the batch is not due yet.
        if (_settings.AutoFrom is not { } from || AutoTidy.EveningDue(now, from) is not { } until) return false;
        DateTimeOffset next = until;
        bool moved = false;
        foreach (string place in AutoPlacesNow())
        {
            // Returning here skips the AutoFrom update below, so the whole window is processed
            // again on a later tick.
            if (_autoHold > 0 || _phase == Phase.Busy) return moved;
            IReadOnlyList<ScannedFile> scanned;
            try { scanned = FolderScanner.Scan(place, Environment.ProcessPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            var ready = new List<ScannedFile>();
            foreach (ScannedFile file in AutoTidy.Arrived(scanned, from, until))
            {
                if (file.Skip is not null || _autoSeen!.Contains(AutoTidy.Key(file))) continue;
                // Files written to within AutoTidy.Quiet of now, or held open, are deferred
                // through Retry rather than moved half-written.
                if (now.UtcDateTime - file.LastWriteUtc < AutoTidy.Quiet || FileLocks.InUse(file.FullPath)) Retry(file);
                else ready.Add(file);
            }
            moved |= await MoveAutoAsync(rules, place, ready, Retry);
        }
        // Example: from is yesterday's due time, until is today's, and a file created two minutes
        // before until is still being written. Retry pulls next back to one tick before that
        // file's creation, so tomorrow's window covers it again.
        _settings.AutoFrom = next;
        _settings.Save();
        return moved;

        // 아직 쓰는 중이거나 옮기지 못한 파일은 다음 차례에 다시 보도록 시작점을 그 앞으로 당긴다.
        void Retry(ScannedFile file)
        {
            // CreationUtc is treated as UTC with a zero offset. Only an earlier value replaces
            // next, so the earliest waiting file decides where the next window starts.
            DateTimeOffset before = new DateTimeOffset(file.CreationUtc, TimeSpan.Zero).AddTicks(-1);
            if (before < next) next = before;
        }
    }

    /// <summary>
    /// Plans and runs automatic moves for one folder and records what moved in _autoSeen. Every
    /// ready file that did not end up moved is handed to retry. The bool result tells the caller
    /// whether anything moved.
    /// </summary>
    async Task<bool> MoveAutoAsync(RuleSet rules, string folder, List<ScannedFile> ready, Action<ScannedFile> retry)
    {
        if (ready.Count == 0) return false;
        Plan plan;
        // Planning reads the folder again, and it can vanish or become unreadable between the scan
        // and now; that only skips this folder, and its files are handed to retry.
        try { plan = AutoTidy.Plan(rules, folder, ready, Excluding(), DateSubPath()).Plan; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ready.ForEach(retry); return false; }
        // Files that match no rule produce no moves and are not handed to retry, so they wait for
        // their next change or batch.
        if (plan.Moves.Count == 0) return false;
        // Null is passed where SortHeldAsync passes desktop icon positions, and the auto flag lets
        // the journal be told apart.
        JsonObject meta = Tidy.Meta(_rules.ToString(), folder, null);
        meta["auto"] = true;
        // The moves run on the thread pool. Publishing the task before awaiting it lets
        // HoldAutoAsync wait for it.
        Task<RunResult?> run = Task.Run(() => RunAuto(plan, meta));
        _autoTask = run;
        RunResult? result = await run;
        bool moved = false;
        // A null result means the run threw; nothing is added to the seen-set.
        foreach (MoveOutcome outcome in result?.Outcomes.Where(o => o.Code is MoveCode.Moved or MoveCode.MovedRenamed) ?? [])
        {
            // Keys come from the ScannedFile as scanned. RememberRestored builds keys from full
            // path, length and last-write ticks for the same purpose.
            _autoSeen!.Add(AutoTidy.Key(outcome.File));
            moved = true;
        }
        // What was planned and not moved is handed to retry, so it is tried again on a later tick.
        foreach (PlannedMove move in plan.Moves.Where(m => !_autoSeen!.Contains(AutoTidy.Key(m.File)))) retry(move.File);
        return moved;
    }

    /// <summary>
    /// Runs off the UI thread. It journals into the automatic folder, then prunes that folder to
    /// AutoJournalKeep. Any exception becomes null, which MoveAutoAsync treats as nothing moved.
    /// </summary>
    static RunResult? RunAuto(Plan plan, JsonObject meta)
    {
        try
        {
            RunResult result = Executor.Run(plan, AutoJournalFolder, meta);
            JournalReader.Prune(AutoJournalFolder, AutoJournalKeep);
            return result;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// The counter goes up before waiting, so no new automatic pass starts during the wait. The
    /// loop re-reads _autoTask because a pass already past its hold check can publish a new task
    /// while the old one is being awaited.
    /// </summary>
    async Task HoldAutoAsync()
    {
        _autoHold++;
        while (_autoTask is { IsCompleted: false } running) await running;
    }

    /// <summary>
    /// Must follow every HoldAutoAsync. Callers pair the two with try/finally so a failed sort or
    /// undo cannot leave automatic moves stopped.
    /// </summary>
    void ReleaseAuto() => _autoHold--;

    /// <summary>
    /// Called after an undo. It adds keys of files just put back so the automatic pass does not
    /// move them away again. Paths that no longer exist or cannot be read are skipped.
    /// </summary>
    void RememberRestored(IEnumerable<string> paths)
    {
        _autoSeen ??= LoadAutoSeen();
        foreach (string path in paths)
        {
            try
            {
                var info = new FileInfo(path);
                // Key built from full path, length and last-write ticks. A later edit to the file
                // changes the key, so an edited file can be tidied again.
                if (info.Exists) _autoSeen.Add(AutoTidy.Key(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Rebuilds the seen-set from the moved keys of every automatic journal still kept. A journal
    /// that cannot be read adds nothing and does not stop the rest.
    /// </summary>
    static HashSet<string> LoadAutoSeen()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string journal in JournalReader.List(AutoJournalFolder))
        {
            try { seen.UnionWith(AutoTidy.MovedKeys(JournalReader.Read(journal))); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return seen;
    }

    /// <summary>
    /// Returns MupUi.Current, which ApplyLanguage switches through MupUi.Use.
    /// </summary>
    static Strings T => MupUi.Current;

    /// <summary>
    /// A fixed subfolder of the user's Documents folder. It is one of the default places and gets
    /// its own display name and kind.
    /// </summary>
    static string KakaoFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "카카오톡 받은 파일");

    /// <summary>
    /// Builds the current place list with the desktop always first. The first call with no saved
    /// places seeds Downloads and the Documents subfolder, where they exist, and saves them.
    /// Example: saved places Downloads, a deleted folder and the desktop give the list desktop,
    /// Downloads.
    /// </summary>
    List<string> PlaceList()
    {
        if (_settings.Places is null)
        {
            _settings.Places = new[] { KnownFolders.Downloads, KakaoFolder }.OfType<string>().Where(Directory.Exists).ToList();
            _settings.Save();
        }
        var list = new List<string> { Tidy.Desktop };
        // Saved places that no longer exist are hidden but stay in settings. A saved copy of the
        // desktop is left out so it appears only once.
        list.AddRange(_settings.Places.Where(Directory.Exists).Where(p => !Places.Same(p, Tidy.Desktop)));
        return list;
    }

    /// <summary>
    /// Known places get their display names. Any other place uses its last path segment, and a
    /// drive root, whose file name is empty, shows its full path.
    /// </summary>
    static string NameOf(string path)
    {
        if (Places.Same(path, Tidy.Desktop)) return T["place.desktop"];
        if (KnownFolders.Downloads is { } downloads && Places.Same(path, downloads)) return T["place.downloads"];
        if (Places.Same(path, KakaoFolder)) return T["place.kakao"];
        string name = Path.GetFileName(Places.Normalize(path));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>
    /// Uses the same checks as NameOf, returning the kind the page uses for each place.
    /// </summary>
    static string KindOf(string path)
    {
        if (Places.Same(path, Tidy.Desktop)) return "desktop";
        if (KnownFolders.Downloads is { } downloads && Places.Same(path, downloads)) return "downloads";
        if (Places.Same(path, KakaoFolder)) return "kakao";
        return "folder";
    }

    /// <summary>
    /// Falls back to the desktop when no source is saved or the saved one is no longer in
    /// PlaceList, for example after its folder was deleted.
    /// </summary>
    string SourceFolder
    {
        get
        {
            string? s = _settings.Source;
            return !string.IsNullOrEmpty(s) && PlaceList().Any(p => Places.Same(p, s)) ? s : Tidy.Desktop;
        }
    }

    /// <summary>
    /// Splits the main.title template at "{0}" into the text before and after the place name. "{1}"
    /// in the second part becomes the Korean object particle for that name. Example: template
    /// "A{0}B{1}C" gives before "A" and after "B", then the particle, then "C". Without "{0}",
    /// after is empty.
    /// </summary>
    object Title(string folder)
    {
        string name = NameOf(folder);
        string[] parts = T["main.title"].Split("{0}", StringSplitOptions.None);
        return new { before = parts[0], name, after = parts.Length > 1 ? parts[1].Replace("{1}", Korean.ObjectParticle(name)) : "" };
    }

    /// <summary>
    /// Dispatches page messages by command name. Unknown commands are ignored. Missing or mistyped
    /// fields read as 0 or an empty string through Int and Str.
    /// </summary>
    protected override void OnMessage(string cmd, JsonElement m)
    {
        switch (cmd)
        {
            case "ready":
            {
                // The newest snapshot's displays are compared before the "start" snapshot is saved
                // below. Saving first would make the newest snapshot match the current displays
                // every time.
                IconSnapshot? last = IconSnapshots.List(LayoutFolder).FirstOrDefault();
                bool changed = last is not null && !last.SameDisplays(_displays);
                IconSnapshot? target = changed ? IconSnapshots.LatestFor(LayoutFolder, _displays) : null;
                SaveLayout("start");
                PostInit();
                ShowMain();
                // Discarded tasks: the UI thread keeps handling messages while these run.
                if (_openAtStart is "settings" or "places" or "monitors" or "history") _ = _commands.RunAsync(_openAtStart);
                // Matches the wait in UpdateAsync of the process that launched this one, telling
                // it the hand-over worked.
                if (_updated) Handshake.Signal(MupInstall.InstanceName);
                _ = HelloAsync();
                if (_update is not null) PostUpdate();
                StartUpdates();
                // Runs after the main view is up, so the display prompt or automatic restore
                // starts on a ready page.
                if (changed) OnDisplaysChanged(target);
                break;
            }
            case "run":
                _ = _commands.RunAsync(Str(m, "id"));
                break;
            case "back":
                // Clearing _lastMain forces a fresh post, and leaving Done drops the result view
                // for the rules view.
                _lastMain = null;
                if (_phase == Phase.Done) _phase = Phase.Ready;
                ShowMain();
                break;
            case "rule.add":
                // The ExcludeLine sentinel routes the item to the exclude list. adding: true lets
                // EditRules report a duplicate as already taken.
                EditRules(Int(m, "line") == ExcludeLine ? _rules.AddExclude(Str(m, "item")) : _rules.AddItem(Int(m, "line"), Str(m, "item")), Int(m, "line"), adding: true);
                break;
            case "rail":
                // Open only when the JSON value is literally true.
                _settings.RailOpen = m.TryGetProperty("open", out var open) && open.ValueKind == JsonValueKind.True;
                _settings.Save();
                break;
            case "rule.move":
                // The optional after flag decides whether the rule lands after the target line or
                // before it.
                EditRules(_rules.MoveRule(Int(m, "line"), Int(m, "target"), m.TryGetProperty("after", out var after) && after.ValueKind == JsonValueKind.True), Int(m, "line"));
                break;
            case "folder.add":
                EditRules(_rules.AddRule(Str(m, "name"), Int(m, "after")), 0);
                break;
            case "folder.remove":
                EditRules(_rules.RemoveRule(Int(m, "line")), Int(m, "line"));
                break;
            case "settings.displaychange":
                // Unknown values fall back to Ask. The other mappings below likewise fall back to
                // one default value.
                _settings.DisplayChange = Str(m, "value") switch
                {
                    "restore" => DisplayChange.Restore,
                    "off" => DisplayChange.Off,
                    _ => DisplayChange.Ask,
                };
                SaveSettings();
                break;
            case "display.restore":
                _ = RestoreLayoutAsync(Str(m, "id"));
                break;
            case "display.arrange":
                _ = ArrangeAgainAsync();
                break;
            case "layout.save":
            {
                // Null means the desktop icons could not be read, true means a new snapshot was
                // written, and false means IconSnapshots.Save returned null, which is reported as
                // unchanged.
                bool? saved = SaveLayout("manual");
                string note = saved is null ? T["layouts.unreadable"] : saved.Value ? T["layouts.saved"] : T["layouts.same"];
                base.Post(new { type = "layout.note", text = note });
                base.Post(SettingsView());
                break;
            }
            case "layout.restore":
                _ = RestoreLayoutAsync(Str(m, "id"));
                break;
            case "history.undo":
                _ = UndoJournalAsync(JournalOf(Str(m, "id")), "history");
                break;
            case "history.reveal":
                Reveal(Str(m, "id"), Int(m, "index"));
                break;
            case "folder.open":
                OpenRuleFolder(Int(m, "line"));
                break;
            case "folder.rename":
                EditRules(_rules.RenameRule(Int(m, "line"), Str(m, "name")), Int(m, "line"));
                break;
            case "rule.replace":
            {
                bool pattern = m.TryGetProperty("pattern", out var p) && p.ValueKind == JsonValueKind.True;
                EditRules(Int(m, "line") == ExcludeLine
                    ? _rules.ReplaceExclude(Str(m, "item"), pattern, Str(m, "value"))
                    : _rules.ReplaceItem(Int(m, "line"), Str(m, "item"), pattern, Str(m, "value")), Int(m, "line"), adding: true);
                break;
            }
            case "folder.select":
                _selectedFolder = Int(m, "line");
                break;
            case "file.select":
                _selectedFile = Str(m, "name");
                _selectedFilePath = Str(m, "path");
                break;
            case "preview.confirm":
            {
                // Full paths the user unticked in the preview, compared case-insensitively. A
                // missing or non-array field gives an empty set, which SortHeldAsync treats as no
                // filter.
                HashSet<string> skip = m.TryGetProperty("skip", out var list) && list.ValueKind == JsonValueKind.Array
                    ? list.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>();
                _ = SortNowAsync(skip);
                break;
            }
            case "rule.select":
                // Selection remembered for the item menu's remove and edit commands.
                _selectedItem = (Int(m, "line"), Str(m, "item"), m.TryGetProperty("pattern", out var sp) && sp.ValueKind == JsonValueKind.True);
                break;
            case "settings.autotiming":
                SetAutoTiming(Str(m, "value") switch
                {
                    "minutes10" => AutoTiming.Minutes10,
                    "fivepm" => AutoTiming.FivePm,
                    _ => AutoTiming.Minutes1,
                });
                break;
            case "settings.datefolders":
                _settings.DateFolders = Str(m, "value") switch
                {
                    "month" => DateFolders.Month,
                    "year" => DateFolders.Year,
                    _ => DateFolders.None,
                };
                SaveSettings();
                ShowMain();
                break;
            case "settings.theme":
                // Anything other than "light" is stored as dark.
                _settings.Theme = Str(m, "value") == "light" ? "light" : "dark";
                base.Theme = ThemeOf(_settings.Theme);
                SaveSettings();
                break;
            case "settings.language":
                // Only "ko" and "en" are kept, and anything else is stored as "auto". The settings
                // are saved before ApplyLanguage so MupUi.Use reads the new value.
                _settings.Language = Str(m, "value") is "ko" or "en" ? Str(m, "value") : "auto";
                _settings.Save();
                ApplyLanguage();
                break;
            case "settings.tidymonitor":
                // "all" tidies across every monitor. Otherwise the value is a 1-based index into
                // Numbered, stored as that monitor's bounds. An index out of range changes nothing
                // but still saves.
                if (Str(m, "value") == "all")
                {
                    _settings.ScreenMode = ScreenMode.All;
                }
                else if (MonitorAt(Int(m, "index")) is { } display)
                {
                    _settings.ScreenMode = ScreenMode.Selected;
                    _settings.Monitor = [display.Bounds.X, display.Bounds.Y, display.Bounds.Width, display.Bounds.Height];
                }
                SaveSettings();
                break;
            case "settings.foldermonitor":
                if (MonitorAt(Int(m, "index")) is { } folderDisplay)
                    _settings.FolderMonitor = [folderDisplay.Bounds.X, folderDisplay.Bounds.Y, folderDisplay.Bounds.Width, folderDisplay.Bounds.Height];
                SaveSettings();
                break;
            case "settings.folderplace":
                // PickArea hides the window and saves on its own, so this returns without reaching
                // SaveSettings again.
                if (Str(m, "value") == "custom")
                {
                    PickArea();
                    return;
                }
                _settings.FolderPlace = Str(m, "value") switch
                {
                    "middle" => FolderPlace.Middle,
                    "top" => FolderPlace.Top,
                    "left" => FolderPlace.Left,
                    "right" => FolderPlace.Right,
                    _ => FolderPlace.Bottom,
                };
                SaveSettings();
                break;
            case "settings.order":
                _settings.IconOrder = Str(m, "value") switch
                {
                    "name" => IconOrder.Name,
                    "size" => IconOrder.Size,
                    "date" => IconOrder.Date,
                    _ => IconOrder.Type,
                };
                SaveSettings();
                break;
            case "settings.tray":
                // Turning the tray off also turns startup off. Below, turning startup on forces
                // the tray on. Together they keep StartWithWindows from being on without Tray.
                _settings.Tray = Str(m, "value") == "on";
                if (!_settings.Tray) _settings.StartWithWindows = false;
                ApplyTraySettings();
                break;
            case "settings.startup":
                // Startup is only turned on where MupInstall allows it.
                _settings.StartWithWindows = Str(m, "value") == "on" && MupInstall.CanStartup;
                if (_settings.StartWithWindows) _settings.Tray = true;
                ApplyTraySettings();
                break;
            case "window.reset":
                // Clearing the stored bounds lets the next start choose its own, and ResetBounds
                // moves the window now.
                _settings.Window = null;
                _settings.Save();
                base.ResetBounds();
                break;
            case "place.set":
            {
                // Ignored while busy because a running sort has already fixed its source folder.
                if (_phase == Phase.Busy) break;
                string? place = PlaceList().FirstOrDefault(p => Places.Same(p, Str(m, "path")));
                // An unknown path or the desktop stores null, which SourceFolder reads as the
                // desktop.
                _settings.Source = place is null || Places.Same(place, Tidy.Desktop) ? null : place;
                _settings.Save();
                // Leaving Done here drops any result view, since it belonged to the previous
                // folder.
                _phase = Phase.Ready;
                ShowMain();
                break;
            }
            case "place.add":
                AddPlace();
                break;
            case "place.select":
                // Null when the path matches no current place, so the place commands that follow
                // do nothing.
                _selectedPlace = PlaceList().FirstOrDefault(p => Places.Same(p, Str(m, "path")));
                break;
        }
    }

    /// <summary>
    /// The app name followed by the server version, plus a debug marker when NotRelease.
    /// </summary>
    static string WindowTitle() => T["app.name"] + " " + MupServer.Version + (NotRelease ? " · " + T["app.debug"] : "");

    /// <summary>
    /// Sends everything the page needs to rebuild itself: the whole string table, every menu group,
    /// version info and the title. Clearing _lastMain ensures the main view after a re-init is
    /// posted even if unchanged.
    /// </summary>
    void PostInit()
    {
        _lastMain = null;
        base.Post(new
        {
            type = "init",
            strings = T.Keys.ToDictionary(k => k, k => T[k]),
            railOpen = _settings.RailOpen,
            menus = new
            {
                rail = MupUi.Links(MupUi.Ledger(), "rail", T, false),
                main = MupUi.Links(MupUi.Ledger(), "main", T, false),
                places = MupUi.Links(MupUi.Ledger(), "places", T, false),
                about = MupUi.Links(MupUi.Ledger(), "about", T, false),
                update = MupUi.Links(MupUi.Ledger(), "update", T, false),
                rules = MupUi.Links(MupUi.Ledger(), "rules", T, false),
                item = MupUi.Links(MupUi.Ledger(), "item", T, false),
                folder = MupUi.Links(MupUi.Ledger(), "folder", T, false),
                file = MupUi.Links(MupUi.Ledger(), "file", T, false),
                lockedfile = MupUi.Links(MupUi.Ledger(), "lockedfile", T, false),
                place = MupUi.Links(MupUi.Ledger(), "place", T, false),
            },
            version = MupServer.Version,
            maker = new { name = "welsarel", email = "contact@maker.example" },
            title = Text,
            lang = T.Name,
        });
    }

    /// <summary>
    /// MupUi.Use must run first so T returns the new language. Everything that carries text is then
    /// rebuilt: tray menu, title, init, main, settings and any update banner.
    /// </summary>
    void ApplyLanguage()
    {
        MupUi.Use(_settings.Language);
        BuildTrayMenu();
        Text = WindowTitle();
        PostInit();
        ShowMain();
        base.Post(SettingsView());
        if (_update is not null) PostUpdate();
    }

    static WebTheme ThemeOf(string value) => value == "light" ? WebTheme.Light : WebTheme.Dark;

    /// <summary>
    /// Returns 0 when the field is missing or not a 32-bit integer.
    /// </summary>
    static int Int(JsonElement m, string name)
        => m.TryGetProperty(name, out var value) && value.TryGetInt32(out int number) ? number : 0;

    static string Str(JsonElement m, string name)
        => m.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// Sent with every main view so the page can enable or disable each command id.
    /// </summary>
    Dictionary<string, bool> Can() => _commands.Ids.ToDictionary(id => id, _commands.CanRun);

    /// <summary>
    /// Does nothing while Busy, because PostBusy owns the view then. In Done the result is shown,
    /// but its undo action is hidden once undo is no longer possible.
    /// </summary>
    void ShowMain()
    {
        if (_phase == Phase.Busy) return;
        View view;
        if (_phase != Phase.Done || _result is null) view = Ready();
        else view = _result with { Secondary = CanUndo ? _result.Secondary : null };
        PostMain(view);
    }

    /// <summary>
    /// Builds the main view for the current source folder. The title appears only when rules are
    /// listed, and the notice only in Ready.
    /// </summary>
    void PostMain(View view)
    {
        string folder = SourceFolder;
        var main = new
        {
            type = "main",
            place = NameOf(folder),
            title = view.Rules is not null ? Title(folder) : null,
            places = PlaceList().Select(p => new { path = p, name = NameOf(p), kind = KindOf(p), current = Places.Same(p, folder) }),
            tone = view.Tone,
            headline = view.Headline,
            detail = view.Detail,
            lines = view.Lines,
            rules = view.Rules,
            exclude = view.Exclude,
            showPinned = _settings.ShowPinned,
            primary = view.Primary,
            secondary = view.Secondary,
            notice = _phase == Phase.Ready ? _notice : null,
            can = Can(),
        };
        // Identical JSON to the last post is not sent again. Activation and repeated refreshes
        // therefore cost nothing on the page.
        string json = JsonSerializer.Serialize(main);
        if (json == _lastMain) return;
        _lastMain = json;
        base.Post(main);
    }

    /// <summary>
    /// Goes through PostMain directly because ShowMain refuses to post while Busy. The busy action
    /// keeps the basis view's rules visible.
    /// </summary>
    void PostBusy(View basis, string label, string run)
        => PostMain(basis with { Tone = "busy", Detail = null, Lines = Array.Empty<string>(), Primary = new Act(label, run), Secondary = null });

    /// <summary>
    /// Minimizes the window before icons or files move on the desktop and waits 300 ms for that to
    /// finish. The restore brings back maximized or normal, so a window that was minimized before
    /// comes back normal.
    /// </summary>
    async Task StepAsideAsync(bool away)
    {
        if (away)
        {
            _stateBeforeAside = WindowState;
            WindowState = FormWindowState.Minimized;
            await Task.Delay(300);
            return;
        }
        WindowState = _stateBeforeAside == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Builds the rules view for the current source by planning a sort without running it. No rules
    /// gives a prompt with a reset action. A folder that cannot be read gives a warning with the
    /// exception message.
    /// </summary>
    View Ready()
    {
        RuleSet set = _rules.Read();
        if (set.Rules.Count == 0)
            return new View("ready", T["main.norules"], T["main.norules.detail"], Array.Empty<string>(), new Act(T["menu.rules.reset"], "rules-reset"), null);
        var sort = new Act(T["main.sort"], "sort");
        MupPlan plan;
        try { plan = MupPlanner.Create(set, SourceTarget.InPlace(SourceFolder), Environment.ProcessPath, Excluding(), DateSubPath()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new View("warn", T["main.none"], ex.Message, Array.Empty<string>(), null, null);
        }
        IReadOnlyList<PlannedMove> moves = plan.Plan.Moves;
        // Counts planned moves per target folder, using the file-name comparer for folder names.
        Dictionary<string, int> counts = moves.GroupBy(mv => mv.FolderName, FileNames.Comparer).ToDictionary(g => g.Key, g => g.Count(), FileNames.Comparer);
        var shown = new HashSet<string>(FileNames.Comparer);
        List<RuleRow> rows = set.Rules.Select(r => new RuleRow(
            r.Line,
            r.Folder,
            r.Extensions,
            r.Patterns.Select(p => p.Text).ToList(),
            shown.Add(r.Folder) && counts.TryGetValue(r.Folder, out int n) ? n : 0,
            plan.Warnings.Where(w => w.Line == r.Line)
                .Select(w => w.Item is { } item && item != r.Folder ? item + " — " + Describe(w) : Describe(w)).ToList(),
            Directory.Exists(RuleFolderPath(r.Folder)),
            NameOf(SourceFolder),
            RuleFolderPath(r.Folder))).ToList();
        // Only the first rule of the exclude book becomes the exclude row. Its count is the number
        // of files the plan left out.
        Rule? exclude = _rules.ReadExclude().Rules.FirstOrDefault();
        var excludeRow = new ExcludeRow(
            exclude?.Extensions ?? Array.Empty<string>(),
            exclude?.Patterns.Select(p => p.Text).ToList() ?? new List<string>(),
            plan.Plan.Excluded.Count);
        return new View("ready", "", null, Array.Empty<string>(), sort, null, rows, excludeRow);
    }

    /// <summary>
    /// Data is posted before the show message so the history page never opens empty.
    /// </summary>
    public void OpenHistory()
    {
        base.Post(HistoryView());
        base.Post(new { type = "show", page = "history" });
    }

    /// <summary>
    /// Merges manual and automatic journals, newest first. Undone runs and runs whose every move
    /// was restored are dropped. Each file keeps its index in the journal's Moves list, so Reveal
    /// can find it again.
    /// </summary>
    object HistoryView()
    {
        string? latest = JournalReader.Latest(MupIdentity.Current.JournalFolder);
        var all = JournalSummary.ReadAll(MupIdentity.Current.JournalFolder).Select(j => (Summary: j, Auto: false))
            .Concat(JournalSummary.ReadAll(AutoJournalFolder).Select(j => (Summary: j, Auto: true)))
            .OrderByDescending(x => x.Summary.At)
            .ToList();
        System.Globalization.CultureInfo culture = T.Name == "ko" ? KoCulture : EnCulture;
        return new
        {
            type = "history",
            runs = all.Where(a => !a.Summary.Undone)
                .Select(a => (a.Summary, a.Auto, Left: a.Summary.Moves.Select((mv, i) => (Move: mv, Index: i)).Where(x => x.Move.Restored == null).ToList()))
                .Where(x => x.Left.Count > 0)
                .Select(x => new
                {
                    id = (x.Auto ? AutoPrefix : "") + Path.GetFileName(x.Summary.Path),
                    auto = x.Auto,
                    at = x.Summary.At.ToLocalTime().ToString(T["history.at"], culture),
                    place = x.Summary.Source is { } source ? NameOf(source) : "",
                    count = x.Left.Count,
                    folders = x.Left.GroupBy(l => RuleFolderOf(x.Summary.Source, l.Move.Folder), FileNames.Comparer)
                        .OrderByDescending(g => g.Count())
                        .ThenBy(g => g.Key, StringComparer.CurrentCulture)
                        .Select(g => new { name = g.Key, count = g.Count() }),
                    canUndo = x.Summary.CanUndo,
                    latest = !x.Auto && string.Equals(x.Summary.Path, latest, StringComparison.OrdinalIgnoreCase),
                    files = x.Left.Select(l => new
                    {
                        index = l.Index,
                        original = Path.GetFileName(l.Move.Original),
                        moved = Path.GetFileName(l.Move.Moved),
                        folder = PlaceRelative(x.Summary.Source, l.Move.Folder),
                        exists = File.Exists(l.Move.Now),
                    }),
                }),
        };
    }

    /// <summary>
    /// Returns the folder relative to the source when it lies inside it, else only its last
    /// segment. Example: source C:\P and folder C:\P\Docs\Old give "Docs\Old". A folder on another
    /// drive makes GetRelativePath return a rooted path, so "Old" is returned.
    /// </summary>
    static string PlaceRelative(string? source, string folder)
    {
        if (!string.IsNullOrEmpty(source))
        {
            string relative = Path.GetRelativePath(source, folder);
            if (!relative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(relative)) return relative;
        }
        return Path.GetFileName(folder);
    }

    /// <summary>
    /// First segment of the relative path: "Docs\Old" gives "Docs".
    /// </summary>
    static string RuleFolderOf(string? source, string folder)
        => PlaceRelative(source, folder).Split(Path.DirectorySeparatorChar)[0];

    /// <summary>
    /// Resolves a history id to a journal path by matching its file name among the journals listed
    /// in the chosen folder. An id naming nothing listed gives null.
    /// </summary>
    static string? JournalOf(string id)
    {
        bool auto = id.StartsWith(AutoPrefix, StringComparison.Ordinal);
        string name = auto ? id[AutoPrefix.Length..] : id;
        return JournalReader.List(auto ? AutoJournalFolder : MupIdentity.Current.JournalFolder)
            .FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Selects the file's current location in Explorer. When the file is gone, it opens the folder
    /// it was in, if that still exists. A bad id or an index outside the journal's moves does
    /// nothing.
    /// </summary>
    static void Reveal(string id, int index)
    {
        if (JournalOf(id) is not { } journal || JournalSummary.Read(journal) is not { } summary || index < 0 || index >= summary.Moves.Count) return;
        string now = summary.Moves[index].Now;
        try
        {
            if (File.Exists(now))
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", now }, UseShellExecute = false });
            else if (Path.GetDirectoryName(now) is { } dir && Directory.Exists(dir))
                Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    static string LayoutFolder => Path.Combine(MupIdentity.Current.LocalFolder, "layouts");

    /// <summary>
    /// Saves a layout snapshot tagged with reason, reading the desktop icons unless a snapshot is
    /// given. Old snapshots are pruned to LayoutsKept first, and a failed prune does not stop the
    /// save.
    /// </summary>
    bool? SaveLayout(string reason, IReadOnlyDictionary<string, Pt>? icons = null)
    {
        icons ??= Tidy.Snapshot().Icons;
        if (icons is null) return null;
        try { IconSnapshots.Prune(LayoutFolder, LayoutsKept); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        try
        {
            return IconSnapshots.Save(LayoutFolder, reason, Displays.All().Select(d => d.Bounds).ToList(), icons, DateTimeOffset.Now, LayoutsKept) is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Restores a saved layout after first saving the current one as a "restore" snapshot, so the
    /// layout before restoring is still listed. Busy and the stepped-aside window are undone in
    /// finally, even when placing fails.
    /// </summary>
    async Task RestoreLayoutAsync(string id)
    {
        if (_phase == Phase.Busy || IconSnapshots.Load(LayoutFolder, id) is not { } saved) return;
        SaveLayout("restore");
        _phase = Phase.Busy;
        await StepAsideAsync(true);
        (int placed, int missing, string? error) result;
        try { result = await Tidy.PlaceAsync(saved.Icons); }
        finally
        {
            await StepAsideAsync(false);
            _phase = Phase.Ready;
        }
        // The "autoarrange" error means the desktop arranges icons itself. Other errors are shown
        // as they are, and success reports placed and missing counts.
        string note = result.error == "autoarrange" ? T["layouts.autoarrange"]
            : result.error is not null ? T.Format("layouts.failed", result.error)
            : T.Format("layouts.done", result.placed) + (result.missing > 0 ? T.Format("layouts.missing", result.missing) : "");
        base.Post(SettingsView());
        base.Post(new { type = "layout.note", text = note });
        ShowMain();
    }

    static IReadOnlyList<Box> CurrentDisplays() => Displays.All().Select(d => d.Bounds).ToList();

    /// <summary>
    /// Order-insensitive: both lists are sorted by position and then compared element by element.
    /// </summary>
    static bool SameDisplays(IEnumerable<Box> a, IEnumerable<Box> b)
        => a.OrderBy(d => (d.X, d.Y)).SequenceEqual(b.OrderBy(d => (d.X, d.Y)));

    /// <summary>
    /// The display timer stops itself before handling, so a burst of events leads to a single
    /// settle check. SystemEvents is static, so the handler is removed on close to release the
    /// form.
    /// </summary>
    void WatchDisplays()
    {
        _displayTimer.Tick += async (_, _) =>
        {
            _displayTimer.Stop();
            await DisplaysSettledAsync();
        };
        _layoutTimer.Tick += (_, _) =>
        {
            if (_phase != Phase.Busy) SaveLayout("auto");
        };
        _layoutTimer.Start();
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        FormClosed += (_, _) =>
        {
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            _displayTimer.Dispose();
            _layoutTimer.Dispose();
        };
    }

    /// <summary>
    /// BeginInvokeSafe moves the restart onto the UI thread. Each event pushes the deadline out
    /// again. Example: events at 0 s, 0.5 s and 1.2 s are handled once, at 3.2 s.
    /// </summary>
    void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        BeginInvokeSafe(() =>
        {
            _displayTimer.Stop();
            _displayTimer.Start();
        });
    }

    /// <summary>
    /// An event that left the bounds unchanged is ignored. Otherwise it waits for desktop icons to
    /// settle before choosing the newest snapshot made for the new displays. IsDisposed is checked
    /// because the window may have closed during that wait.
    /// </summary>
    async Task DisplaysSettledAsync()
    {
        IReadOnlyList<Box> now = CurrentDisplays();
        if (SameDisplays(now, _displays)) return;
        _displays = now;
        await Tidy.WaitIconsSettleAsync();
        if (!IsDisposed) OnDisplaysChanged(IconSnapshots.LatestFor(LayoutFolder, now));
    }

    /// <summary>
    /// Off does nothing beyond refreshing settings. Restore with a matching snapshot restores it
    /// straight away. Ask, or Restore with no snapshot, shows a tray balloon and a prompt carrying
    /// the snapshot id, if any.
    /// </summary>
    void OnDisplaysChanged(IconSnapshot? target)
    {
        base.Post(SettingsView());
        if (_settings.DisplayChange == DisplayChange.Off) return;
        if (_settings.DisplayChange == DisplayChange.Restore && target is not null)
        {
            _ = RestoreLayoutAsync(target.Id);
            return;
        }
        System.Globalization.CultureInfo culture = T.Name == "ko" ? KoCulture : EnCulture;
        Balloon(T["display.changed"], T["display.tray.tip"]);
        base.Post(new
        {
            type = "display",
            id = target?.Id,
            tip = target is not null ? T.Format("display.restore.tip", target.At.ToLocalTime().ToString(T["history.at"], culture)) : null,
        });
    }

    /// <summary>
    /// Re-arranges rule folders on the desktop without moving any files. It plans against the
    /// desktop with no date subfolders, and empty moved lists mean only arrangement happens. A
    /// missing folder spot, missing rules, unreadable icons or self-arranging icons end it early.
    /// </summary>
    async Task ArrangeAgainAsync()
    {
        if (_phase == Phase.Busy || FolderSpotNow() is not { } spot) return;
        RuleSet set = _rules.Read();
        if (set.Rules.Count == 0) return;
        MupPlan plan;
        try { plan = MupPlanner.Create(set, SourceTarget.InPlace(Tidy.Desktop), Environment.ProcessPath, Excluding(), null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        var (icons, autoArrange, _) = Tidy.Snapshot();
        if (icons is null) return;
        if (autoArrange)
        {
            base.Post(new { type = "layout.note", text = T["layouts.autoarrange"] });
            return;
        }
        SaveLayout("arrange", icons);
        // Only rule folders that already exist are arranged.
        List<string> folders = plan.Plan.FolderNames.Select(plan.Plan.FolderPath).Where(Directory.Exists).ToList();
        _phase = Phase.Busy;
        await StepAsideAsync(true);
        try
        {
            await Tidy.ArrangeAsync(folders, Array.Empty<string>(), _settings.ScreenMode, spot, SelectedMonitor()?.Bounds, _settings.IconOrder, IconPinned());
        }
        finally
        {
            await StepAsideAsync(false);
            _phase = Phase.Ready;
        }
        base.Post(SettingsView());
        ShowMain();
    }

    /// <summary>
    /// One entry per stored snapshot. same marks snapshots taken with the current monitor bounds.
    /// </summary>
    object[] LayoutsView()
    {
        System.Globalization.CultureInfo culture = T.Name == "ko" ? KoCulture : EnCulture;
        List<Box> displays = Displays.All().Select(d => d.Bounds).ToList();
        return IconSnapshots.List(LayoutFolder).Select(s => (object)new
        {
            id = s.Id,
            at = s.At.ToLocalTime().ToString(T["history.at"], culture),
            reason = T["layouts.reason." + s.Reason],
            icons = s.Icons.Count,
            displays = s.Displays.Count,
            same = s.SameDisplays(displays),
        }).ToArray();
    }

    /// <summary>
    /// With remember, the current book is pushed for undo, the oldest entry is dropped once the
    /// stack passes RulesHistory, and redo is cleared. Undo and redo pass false so they manage both
    /// stacks themselves. The new book is always saved and the main view refreshed.
    /// </summary>
    void SetRules(RuleBook next, bool remember = true)
    {
        if (remember)
        {
            _rulesBack.Add(_rules);
            if (_rulesBack.Count > RulesHistory) _rulesBack.RemoveAt(0);
            _rulesForward.Clear();
        }
        _rules = next;
        RulesStore.Save(_rules);
        ShowMain();
    }

    /// <summary>
    /// Applies a rule edit only in Ready. A change is stored through SetRules, and any note goes
    /// back to the page with the line it belongs to.
    /// </summary>
    void EditRules(RuleBookEdit result, int line, bool adding = false)
    {
        if (_phase != Phase.Ready) return;
        if (result.Changed) SetRules(result.Book);
        if (result.Note is not { } note) return;
        // An add that changed nothing because of a duplicate says the item is already taken: in
        // the exclude list, or in the rule named by note.Other. Every other note reads "item —
        // description".
        string text = adding && !result.Changed && note.Code == RuleWarningCode.Duplicate
            ? line == ExcludeLine ? T["exclude.taken"] : T.Format("rules.add.taken", note.Other ?? "")
            : note.Item + " — " + Describe(note);
        base.Post(new { type = "rule.note", line, changed = result.Changed, text });
    }

    public bool CanEditRules => _phase == Phase.Ready;

    /// <summary>화면에서 고른 파일 규칙을 지운다.</summary>
    public void RemoveSelectedItem()
    {
        // The selection is consumed before the edit, so repeating the command does nothing.
        if (_selectedItem is not { } s) return;
        _selectedItem = null;
        EditRules(s.Line == ExcludeLine ? _rules.RemoveExclude(s.Text, s.Pattern) : _rules.RemoveItem(s.Line, s.Text, s.Pattern), s.Line);
    }

    /// <summary>화면에서 고른 파일 규칙을 다시 연다.</summary>
    public void EditSelectedItem()
    {
        if (_selectedItem is not { } s) return;
        _selectedItem = null;
        base.Post(new { type = "item.edit", line = s.Line, item = s.Text, pattern = s.Pattern });
    }

    /// <summary>화면에서 고른 폴더 규칙을 다시 연다.</summary>
    public void EditSelectedFolder()
    {
        if (_selectedFolder is not { } line) return;
        _selectedFolder = null;
        base.Post(new { type = "folder.edit", line });
    }

    /// <summary>화면에서 고른 폴더 규칙을 지운다. 정리할 파일은 건드리지 않는다.</summary>
    public void RemoveSelectedFolder()
    {
        if (_selectedFolder is not { } line) return;
        _selectedFolder = null;
        EditRules(_rules.RemoveRule(line), line);
    }

    /// <summary>고정 파일을 보이거나 숨긴다.</summary>
    public void TogglePinned()
    {
        // Saved at once and shown through the showPinned field of the main view.
        _settings.ShowPinned = !_settings.ShowPinned;
        _settings.Save();
        ShowMain();
    }

    /// <summary>화면에 새 폴더 줄을 더한다.</summary>
    public void AddFolderRow() => base.Post(new { type = "folder.addrow" });

    public bool CanRulesUndo => _phase == Phase.Ready && _rulesBack.Count > 0;

    public bool CanRulesRedo => _phase == Phase.Ready && _rulesForward.Count > 0;

    /// <summary>
    /// Reset is offered only when the rules differ from the defaults for the current language.
    /// </summary>
    public bool CanRulesReset => _phase == Phase.Ready && !_rules.SameAs(RulesStore.Default(T.Name));

    /// <summary>
    /// The current book moves to redo, and the newest undo entry becomes current with remember
    /// false, so the stacks change only here.
    /// </summary>
    public void RulesUndo()
    {
        if (!CanRulesUndo) return;
        _rulesForward.Add(_rules);
        RuleBook previous = _rulesBack[^1];
        _rulesBack.RemoveAt(_rulesBack.Count - 1);
        SetRules(previous, remember: false);
    }

    public void RulesRedo()
    {
        if (!CanRulesRedo) return;
        // Mirror of RulesUndo: the current book goes back onto undo and the newest redo entry
        // becomes current.
        _rulesBack.Add(_rules);
        RuleBook next = _rulesForward[^1];
        _rulesForward.RemoveAt(_rulesForward.Count - 1);
        SetRules(next, remember: false);
    }

    public void ResetRules()
    {
        if (!CanRulesReset) return;
        SetRules(RulesStore.Default(T.Name));
        base.Post(SettingsView());
    }

    public bool CanOpenPage => _phase != Phase.Busy;

    /// <summary>
    /// Rule folders live directly under the current source folder.
    /// </summary>
    string RuleFolderPath(string folder) => Path.Combine(SourceFolder, folder);

    /// <summary>
    /// Opens the folder of the rule on the given line in the shell. A rule that no longer exists or
    /// a folder not yet created is ignored, as are shell start failures.
    /// </summary>
    void OpenRuleFolder(int line)
    {
        Rule? rule = _rules.Read().Rules.FirstOrDefault(r => r.Line == line);
        if (rule is null) return;
        string path = RuleFolderPath(rule.Folder);
        if (!Directory.Exists(path)) return;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    /// <summary>
    /// Typo lists its candidates joined with " · ", Duplicate names the other entry, and every
    /// other code uses its own key.
    /// </summary>
    static string Describe(RuleWarning w) => w.Code switch
    {
        RuleWarningCode.Typo => T.Format("warn.Typo", string.Join(" · ", w.Candidates ?? Array.Empty<string>())),
        RuleWarningCode.Duplicate => T.Format("warn.Duplicate", w.Other ?? ""),
        _ => T[$"warn.{w.Code}"],
    };

    public void OpenHome()
    {
        // Leaving Done and clearing _lastMain ensures the rules view is posted fresh.
        if (_phase == Phase.Done) _phase = Phase.Ready;
        _lastMain = null;
        base.Post(new { type = "show", page = "main" });
        ShowMain();
    }

    public void OpenPlaces() => ShowPage("places");

    public void OpenMonitors() => ShowPage("monitors");

    public void OpenSettings() => ShowPage("settings");

    /// <summary>
    /// Settings data goes first so any of the three pages opens already filled.
    /// </summary>
    void ShowPage(string page)
    {
        base.Post(SettingsView());
        base.Post(new { type = "show", page });
    }

    /// <summary>
    /// Monitors are numbered from 1 in Numbered order, and tidyMonitor 0 means all monitors.
    /// IndexOf returns -1 for a display not in the list, which the +1 turns into 0.
    /// </summary>
    object SettingsView()
    {
        List<Display> numbered = Numbered();
        Display? tidyMonitor = SelectedMonitor();
        Display? folderMonitor = FolderMonitor();
        return new
        {
            type = "settings",
            places = PlaceList().Select(p => new { path = p, name = NameOf(p), kind = KindOf(p), removable = !Places.Same(p, Tidy.Desktop), auto = AutoOn(p) }),
            dateFolders = _settings.DateFolders.ToString().ToLowerInvariant(),
            autoTiming = _settings.AutoTiming.ToString().ToLowerInvariant(),
            shortcuts = _settings.IncludeShortcuts,
            placeProblem = _placeProblem,
            monitors = numbered.Select((d, i) => new { number = i + 1, x = d.Bounds.X, y = d.Bounds.Y, width = d.Bounds.Width, height = d.Bounds.Height, primary = d.Primary }),
            tidyMonitor = _settings.ScreenMode == ScreenMode.All ? 0 : numbered.IndexOf(tidyMonitor!) + 1,
            folderMonitor = numbered.IndexOf(folderMonitor!) + 1,
            folderPlace = _settings.FolderPlace.ToString().ToLowerInvariant(),
            order = _settings.IconOrder switch
            {
                IconOrder.Name => "name",
                IconOrder.Size => "size",
                IconOrder.Date => "date",
                _ => "type",
            },
            preview = PreviewView(),
            source = SourceFolder,
            language = _settings.Language,
            theme = _settings.Theme == "light" ? "light" : "dark",
            canReset = CanRulesReset,
            tray = _settings.Tray,
            startup = _settings.StartWithWindows,
            canStartup = MupInstall.CanStartup,
            displayChange = _settings.DisplayChange.ToString().ToLowerInvariant(),
            layouts = LayoutsView(),
        };
    }

    /// <summary>
    /// The primary display comes first, then left to right, then top to bottom. Example: primary at
    /// (0,0) with others at (-1920,0) and (1920,0) numbers them 1, 2 for the left one and 3 for the
    /// right one.
    /// </summary>
    static List<Display> Numbered()
        => Displays.All().OrderByDescending(d => d.Primary).ThenBy(d => d.Bounds.X).ThenBy(d => d.Bounds.Y).ToList();

    static Display? MonitorAt(int number)
    {
        List<Display> numbered = Numbered();
        return number < 1 || number > numbered.Count ? null : numbered[number - 1];
    }

    /// <summary>
    /// Finds the display whose bounds match the stored four numbers exactly. Otherwise it falls
    /// back to the primary display, then to any display. Null only when there are no displays.
    /// </summary>
    static Display? DisplayOf(int[]? bounds)
    {
        IReadOnlyList<Display> all = Displays.All();
        Display? found = bounds is { Length: 4 }
            ? all.FirstOrDefault(d => d.Bounds == new Box(bounds[0], bounds[1], bounds[2], bounds[3]))
            : null;
        return found ?? all.FirstOrDefault(d => d.Primary) ?? all.FirstOrDefault();
    }

    Display? FolderMonitor() => DisplayOf(_settings.FolderMonitor);

    /// <summary>
    /// Null when no display is found. An unset folder place counts as Middle.
    /// </summary>
    Tidy.FolderSpot? FolderSpotNow()
        => FolderMonitor() is { } display ? new Tidy.FolderSpot(_settings.FolderPlace ?? FolderPlace.Middle, display.WorkArea, _settings.Area) : null;

    /// <summary>
    /// Predicts where desktop icons and rule folders would end up if the desktop were tidied now.
    /// Each missing piece gives null: no spot, no rules, an unreadable desktop or no preview from
    /// Tidy.
    /// </summary>
    object? PreviewView()
    {
        if (FolderSpotNow() is not { } spot) return null;
        RuleSet set = _rules.Read();
        if (set.Rules.Count == 0) return null;
        MupPlan plan;
        try { plan = MupPlanner.Create(set, SourceTarget.InPlace(Tidy.Desktop), Environment.ProcessPath, Excluding(), null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        if (Tidy.Preview(
                plan.Plan.FolderNames.Select(plan.Plan.FolderPath).ToList(),
                plan.Plan.Moves.Select(mv => mv.File.FullPath).ToList(),
                _settings.ScreenMode, spot, SelectedMonitor()?.Bounds, _settings.IconOrder, IconPinned()) is not { } preview)
            return null;
        var (icons, area) = preview;
        return new
        {
            icons = icons.Select(i => new { x = i.Position.X, y = i.Position.Y, folder = i.Moving }),
            area = new { x = area.X, y = area.Y, width = area.Width, height = area.Height },
        };
    }

    Display? SelectedMonitor() => DisplayOf(_settings.Monitor);

    /// <summary>
    /// Posting before clearing _placeProblem means a problem is shown once and gone from the next
    /// settings view.
    /// </summary>
    void SaveSettings()
    {
        _settings.Save();
        base.Post(SettingsView());
        _placeProblem = null;
    }

    /// <summary>
    /// A picked folder is added, normalized, only when Places.Check finds no problem against the
    /// current places, the user profile and the app's own folders. Otherwise the problem is shown.
    /// Cancelling the dialog changes nothing.
    /// </summary>
    void AddPlace()
    {
        using var dialog = new FolderBrowserDialog { Description = T["settings.places.pick"], UseDescriptionForTitle = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string path = dialog.SelectedPath;
        PlaceProblem problem = Places.Check(path, PlaceList(), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            [MupIdentity.Current.RoamingFolder, MupIdentity.Current.LocalFolder]);
        if (problem == PlaceProblem.None) (_settings.Places ??= []).Add(Places.Normalize(path));
        else _placeProblem = path + " — " + T[$"place.problem.{problem}"];
        SaveSettings();
    }

    /// <summary>
    /// Reads and clears the place selection, so each place command acts on it at most once.
    /// </summary>
    string? TakeSelectedPlace()
    {
        string? place = _selectedPlace;
        _selectedPlace = null;
        return place;
    }

    public void ToggleSelectedPlaceAuto()
    {
        if (TakeSelectedPlace() is { } place) SetAuto(place, !AutoOn(place));
    }

    public void ToggleShortcuts()
    {
        string? place = TakeSelectedPlace();
        // Shortcuts are only ever left out on the desktop, so the toggle applies only when the
        // desktop is the selected place.
        if (place is null || !Places.Same(place, Tidy.Desktop)) return;
        _settings.IncludeShortcuts = !_settings.IncludeShortcuts;
        SaveSettings();
        ShowMain();
    }

    public void MoveSelectedPlace()
    {
        string? place = TakeSelectedPlace();
        if (place is not null && !Places.Same(place, Tidy.Desktop)) MovePlace(place);
    }

    /// <summary>
    /// Removes a place everywhere it is referenced: the place list, the automatic list and the
    /// saved source. The desktop cannot be removed.
    /// </summary>
    public void RemoveSelectedPlace()
    {
        string? place = TakeSelectedPlace();
        if (place is null || Places.Same(place, Tidy.Desktop)) return;
        _settings.Places?.RemoveAll(p => Places.Same(p, place));
        _settings.AutoPlaces?.RemoveAll(p => Places.Same(p, place));
        if (_settings.Source is { } source && Places.Same(source, place)) _settings.Source = null;
        SaveSettings();
        SyncWatches();
    }

    /// <summary>
    /// Points a saved place at a different folder in the same list position. The source and the
    /// automatic list follow the move, and the new folder is checked against every place except the
    /// one being moved.
    /// </summary>
    void MovePlace(string path)
    {
        if (_settings.Places?.FindIndex(p => Places.Same(p, path)) is not { } index || index < 0) return;
        using var dialog = new FolderBrowserDialog
        {
            Description = T["settings.places.pick"],
            UseDescriptionForTitle = true,
            InitialDirectory = Directory.Exists(path) ? path : "",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        string chosen = dialog.SelectedPath;
        IEnumerable<string> others = PlaceList().Where(p => !Places.Same(p, path));
        PlaceProblem problem = Places.Check(chosen, others, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            [MupIdentity.Current.RoamingFolder, MupIdentity.Current.LocalFolder]);
        if (problem == PlaceProblem.None)
        {
            // The normalized path is copied into Source and AutoPlaces, so all three match exactly
            // afterwards.
            _settings.Places[index] = Places.Normalize(chosen);
            if (_settings.Source is { } source && Places.Same(source, path)) _settings.Source = _settings.Places[index];
            if (_settings.AutoPlaces?.FindIndex(p => Places.Same(p, path)) is { } auto && auto >= 0)
                _settings.AutoPlaces[auto] = _settings.Places[index];
        }
        else _placeProblem = chosen + " — " + T[$"place.problem.{problem}"];
        SaveSettings();
        SyncWatches();
    }

    /// <summary>
    /// Lets the user drag out a custom folder area. Icon spacing is read from the desktop, with 76
    /// by 102 as the fallback, so the picker can size its hint. The window is hidden during picking
    /// and shown again even if the picker fails.
    /// </summary>
    void PickArea()
    {
        var spacing = new Size(76, 102);
        try
        {
            using DesktopIcons icons = DesktopIcons.Open();
            spacing = new Size(icons.Spacing.X, icons.Spacing.Y);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or InvalidOperationException) { }
        Hide();
        try
        {
            using var picker = new AreaPicker(T["area.hint"], spacing, _settings.Area);
            if (picker.ShowDialog() == DialogResult.OK && picker.Chosen is { } area)
            {
                _settings.FolderArea = [area.X, area.Y, area.Width, area.Height];
                _settings.FolderPlace = FolderPlace.Custom;
            }
        }
        finally
        {
            Show();
            Activate();
        }
        // Saves and refreshes settings even when picking was cancelled.
        SaveSettings();
    }

    public bool CanSort => _phase != Phase.Busy && _rules.Read().Rules.Count > 0;

    /// <summary>
    /// A file is left out when the exclude rules match its name. When shortcuts are not included,
    /// it is also left out when it is a shortcut lying directly on the desktop. Example: a shortcut
    /// in Downloads is still tidied.
    /// </summary>
    Func<ScannedFile, bool> Excluding()
    {
        Func<string, bool> excludes = _rules.Excluder();
        bool keepShortcuts = !_settings.IncludeShortcuts;
        return f => excludes(f.Name) || keepShortcuts && Shortcuts.Is(f.Name) && Tidy.IsDesktop(Path.GetDirectoryName(f.FullPath) ?? "");
    }

    /// <summary>
    /// Icon-level counterpart of Excluding. It works on icon names only, so shortcuts are pinned
    /// without a folder check.
    /// </summary>
    Func<string, bool> IconPinned()
    {
        Func<string, bool> excludes = _rules.Excluder();
        bool keepShortcuts = !_settings.IncludeShortcuts;
        return name => excludes(name) || keepShortcuts && Shortcuts.Is(name);
    }

    public Task SortAsync() => CanSort ? SortNowAsync(null) : Task.CompletedTask;

    public void OpenPreview()
    {
        if (CanSort) ShowPreview();
    }

    /// <summary>
    /// Plans a sort and sends the preview: planned moves plus excluded files that a rule would
    /// otherwise claim, marked excluded. Excluded files matching no rule are left out. The result
    /// is false when the source cannot be read.
    /// </summary>
    bool ShowPreview()
    {
        MupPlan plan;
        try { plan = MupPlanner.Create(_rules.Read(), SourceTarget.InPlace(SourceFolder), Environment.ProcessPath, Excluding(), DateSubPath()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        Dictionary<string, int> order = plan.Plan.FolderNames.Select((f, i) => (f, i)).ToDictionary(x => x.f, x => x.i, FileNames.Comparer);
        RuleSet rules = plan.Rules;
        string root = plan.Plan.Pair.TargetRoot;
        var files = plan.Plan.Moves
            .Select(mv => (Folder: (string?)mv.FolderName, Path: mv.File.FullPath, Name: mv.File.Name, Excluded: false, Sub: SubOf(root, mv.FolderName, mv.TargetFolder)))
            .Concat(plan.Plan.Excluded
                .Select(f => (Folder: rules.Match(f.Name, null)?.Folder, Path: f.FullPath, Name: f.Name, Excluded: true, Sub: ""))
                .Where(x => x.Folder != null))
            .ToList();
        // Remembers exactly what was listed, so OpenSelectedFile can refuse any other path.
        _previewPaths = files.Select(x => x.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        base.Post(new
        {
            type = "preview",
            place = NameOf(SourceFolder),
            groups = files.GroupBy(x => x.Folder!, FileNames.Comparer)
                .OrderBy(g => order.GetValueOrDefault(g.Key, int.MaxValue))
                .Select(g => new
                {
                    folder = g.Key,
                    files = g.Select(x => new { path = x.Path, name = x.Name, excluded = x.Excluded, sub = x.Sub })
                        .OrderBy(f => f.name, StringComparer.CurrentCulture),
                }),
        });
        return true;
    }

    Func<ScannedFile, string> DateSubPath() => MupPlanner.DateSubPath(_settings.DateFolders);

    /// <summary>
    /// The date subfolder below the rule folder, or empty when the file goes straight into it.
    /// Example: root C:\P, folder Docs and target C:\P\Docs\Month give "Month".
    /// </summary>
    static string SubOf(string root, string folderName, string targetFolder)
    {
        string relative = Path.GetRelativePath(Path.Combine(root, folderName), targetFolder);
        return relative == "." ? "" : relative;
    }

    public void OpenSelectedFile()
    {
        string? path = _selectedFilePath;
        // The selection is kept when the check fails and cleared only once the file is about to be
        // opened.
        if (string.IsNullOrEmpty(path) || !_previewPaths!.Contains(path) || !File.Exists(path)) return;
        _selectedFilePath = null;
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { }
    }

    public void ExcludeSelectedFile()
    {
        string? name = _selectedFile;
        if (string.IsNullOrEmpty(name)) return;
        _selectedFile = null;
        // After the exclude is added, the preview is rebuilt so the file shows as excluded.
        EditRules(_rules.AddExclude(name), ExcludeLine, adding: true);
        ShowPreview();
    }

    public void UnlockSelectedFile()
    {
        string? name = _selectedFile;
        if (string.IsNullOrEmpty(name)) return;
        _selectedFile = null;
        // Removes every exclude entry that matches the name, then rebuilds the preview.
        EditRules(_rules.RemoveExcludesFor(name), ExcludeLine);
        ShowPreview();
    }

    /// <summary>
    /// Holds automatic moves for the whole sort and releases them in finally even when the sort
    /// throws.
    /// </summary>
    async Task SortNowAsync(IReadOnlySet<string>? skip)
    {
        if (!CanSort) return;
        await HoldAutoAsync();
        try { await SortHeldAsync(skip); }
        finally { ReleaseAuto(); }
    }

    /// <summary>
    /// Sorts the source folder. CanSort is checked again because the hold may have waited for an
    /// automatic run. On the desktop, icon positions are saved first, files fly into their folders
    /// and the folders are arranged afterwards. The result view decides whether the window ends in
    /// Done.
    /// </summary>
    async Task SortHeldAsync(IReadOnlySet<string>? skip)
    {
        if (!CanSort) return;
        base.Post(new { type = "show", page = "main" });
        string source = SourceFolder;
        MupPlan plan;
        // An unreadable or vanished folder ends here; the main view then shows why.
        try { plan = MupPlanner.Create(_rules.Read(), SourceTarget.InPlace(source), Environment.ProcessPath, Excluding(), DateSubPath()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { _phase = Phase.Ready; ShowMain(); return; }
        if (skip is { Count: > 0 })
            plan = plan with { Plan = plan.Plan with { Moves = plan.Plan.Moves.Where(mv => !skip.Contains(mv.File.FullPath)).ToList() } };
        IReadOnlyDictionary<string, Pt>? icons = null;
        bool onDesktop = Tidy.IsDesktop(source);
        if (onDesktop)
        {
            var (snapshot, autoArrange, _) = Tidy.Snapshot();
            icons = snapshot;
            // The positions before tidying are kept as a "tidy" snapshot, restorable from the
            // layouts list.
            if (snapshot is not null) SaveLayout("tidy", snapshot);
            // Without readable icons the files are still moved, but the fly-in and the arrangement
            // are skipped.
            if (snapshot is null) onDesktop = false;
            else if (autoArrange)
            {
                // Answering no ends the sort before anything moves or the phase changes. The
                // "tidy" snapshot above has already been saved.
                if (MessageBox.Show(this, T["ask.autoarrange"], T["shortcut.name"], MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                onDesktop = false;
            }
        }
        // Built before Busy so the busy view can keep showing the rules list.
        View basis = Ready();
        _phase = Phase.Busy;
        _result = null;
        PostBusy(basis, T["main.busy"], "sort");
        await StepAsideAsync(true);
        try
        {
            if (onDesktop && icons is not null)
                await Tidy.FlyInAsync(icons, plan.Plan.Moves.Select(mv => (mv.File.FullPath, plan.Plan.FolderPath(mv.FolderName))));
            // Icon positions go into the journal header. UndoHeldAsync reads them back with
            // Tidy.IconsFrom to put icons back when the newest desktop sort is undone.
            JsonObject meta = Tidy.Meta(_rules.ToString(), source, icons);
            RunResult run = await Task.Run(() => Executor.Run(plan.Plan, MupIdentity.Current.JournalFolder, meta));
            var notes = new List<string>();
            // A stopped run skips the arrangement. Only files actually moved are passed on for
            // placement.
            if (onDesktop && !run.Stopped)
            {
                PostBusy(basis, T["main.waiting"], "sort");
                List<string> folders = plan.Plan.FolderNames.Select(plan.Plan.FolderPath).ToList();
                List<string> moved = run.Outcomes.Where(o => o.Code is MoveCode.Moved or MoveCode.MovedRenamed).Select(o => o.File.FullPath).ToList();
                var (layout, error) = await Tidy.ArrangeAsync(folders, moved, _settings.ScreenMode, FolderSpotNow(), SelectedMonitor()?.Bounds, _settings.IconOrder, IconPinned());
                if (error is not null) notes.Add(T.Format("result.icons.failed", error));
                if (layout?.NotPlaced is { Count: > 0 }) notes.Add(T.Format("result.icons.notplaced", layout.NotPlaced.Count));
                if (layout?.MissingFolders is { Count: > 0 }) notes.Add(T.Format("result.icons.missing", layout.MissingFolders.Count));
            }
            // The manual journal folder is pruned to 30 after each sort.
            JournalReader.Prune(MupIdentity.Current.JournalFolder, 30);
            _notice = null;
            _result = Sorted(run, notes);
        }
        finally
        {
            await StepAsideAsync(false);
            // If anything above threw, _result is still null and the window returns to Ready
            // rather than Done.
            _phase = _result is null ? Phase.Ready : Phase.Done;
            ShowMain();
        }
    }

    /// <summary>
    /// Turns a run into the result view. It lists the first three skipped files, then a count of
    /// the rest, the stop reason's type name and any icon notes. Example: 7 skipped files give 3
    /// named lines and one line for 4 more. The tone is "warn" when any line exists, else "done".
    /// </summary>
    View Sorted(RunResult run, List<string> notes)
    {
        int moved = run.Outcomes.Count(o => o.Code is MoveCode.Moved or MoveCode.MovedRenamed);
        List<MoveOutcome> skipped = run.Outcomes.Where(o => !(o.Code is MoveCode.Moved or MoveCode.MovedRenamed)).ToList();
        var lines = new List<string>();
        lines.AddRange(skipped.Take(3).Select(o => o.File.Name + " — " + T[$"code.{o.Code}"]));
        if (skipped.Count > 3) lines.Add(T.Format("main.more", skipped.Count - 3));
        if (run.Stopped) lines.Add(T.Format("result.stopped", run.StopReason?.GetType().Name ?? "?"));
        lines.AddRange(notes);
        return new View(
            lines.Count > 0 ? "warn" : "done",
            moved > 0 ? T.Format("main.done", moved) : T["main.done.none"],
            skipped.Count > 0 ? T.Format("main.skipped", skipped.Count) : null,
            lines,
            new Act(T["main.ok"], "home"),
            new Act(T["main.undo"], "undo"));
    }

    public bool CanUndo => _phase != Phase.Busy && LatestUndoable() is not null;

    /// <summary>
    /// Only the newest manual journal can be undone from the main page, and only if Undoer accepts
    /// it.
    /// </summary>
    static string? LatestUndoable()
    {
        string? latest = JournalReader.Latest(MupIdentity.Current.JournalFolder);
        return latest is null || !Undoer.CanUndo(JournalReader.Read(latest)) ? null : latest;
    }

    public Task UndoAsync() => UndoJournalAsync(LatestUndoable(), "main");

    /// <summary>
    /// Holds automatic moves while undoing, so a restored file cannot be moved away again before it
    /// is recorded as seen.
    /// </summary>
    async Task UndoJournalAsync(string? journal, string page)
    {
        if (_phase == Phase.Busy || journal is null) return;
        await HoldAutoAsync();
        try { await UndoHeldAsync(journal, page); }
        finally { ReleaseAuto(); }
    }

    /// <summary>
    /// Undoes one journal off the UI thread and records restored files in _autoSeen. For the newest
    /// journal of a desktop sort, it also puts icons back. A result view is kept only when
    /// something needs reporting, and a clean undo returns straight to the page it came from.
    /// </summary>
    async Task UndoHeldAsync(string journal, string page)
    {
        if (_phase == Phase.Busy || !Undoer.CanUndo(JournalReader.Read(journal))) return;
        JournalEntry? header = JournalReader.Read(journal).FirstOrDefault(e => e.Op == "header");
        bool latest = string.Equals(journal, JournalReader.Latest(MupIdentity.Current.JournalFolder), StringComparison.OrdinalIgnoreCase);
        // The busy view keeps the current result view when there is one, else the rules view.
        View basis = _phase == Phase.Done && _result is not null ? _result : Ready();
        _phase = Phase.Busy;
        _result = null;
        PostBusy(basis, T["main.undoing"], "undo");
        await StepAsideAsync(true);
        try
        {
            UndoResult result = await Task.Run(() => Undoer.Undo(journal));
            List<UndoOutcome> restored = result.Outcomes.Where(o => o.Code is UndoCode.Restored or UndoCode.RestoredRenamed).ToList();
            RememberRestored(restored.Select(o => o.RestoredPath));
            string? iconError = null;
            // Icons are restored only for the newest journal, since older positions would clash
            // with later sorts, and only when its recorded source is the desktop.
            if (latest && Tidy.IconsFrom(header?.Meta) is { } icons
                && header?.Meta?["source"]?.GetValue<string>() is { } source && Tidy.IsDesktop(source))
                iconError = await Tidy.RestoreAsync(icons, restored.Select(o => o.RestoredPath).ToList());
            // Files already restored earlier count as fine and are not reported as failures.
            List<UndoOutcome> failed = result.Outcomes
                .Where(o => !(o.Code is UndoCode.Restored or UndoCode.RestoredRenamed or UndoCode.AlreadyRestored or UndoCode.AlreadyRestoredRenamed)).ToList();
            var lines = new List<string>();
            lines.AddRange(failed.Take(3).Select(o => Path.GetFileName(o.OriginalPath) + " — " + T[$"undo.{o.Code}"]));
            if (failed.Count > 3) lines.Add(T.Format("main.more", failed.Count - 3));
            if (result.Remaining > 0) lines.Add(T.Format("result.undo.remaining", result.Remaining));
            if (iconError is not null) lines.Add(T.Format("result.icons.failed", iconError));
            if (lines.Count > 0)
                _result = new View("warn", T.Format("main.undone", restored.Count),
                    failed.Count > 0 ? T.Format("main.skipped", failed.Count) : null,
                    lines, new Act(T["main.ok"], "home"), null);
        }
        finally
        {
            await StepAsideAsync(false);
            _phase = _result is null ? Phase.Ready : Phase.Done;
            _lastMain = null;
            // The history page is refreshed when the undo started there. With a warning result,
            // the main page is shown instead.
            if (page == "history") base.Post(HistoryView());
            base.Post(new { type = "show", page = _result is null ? page : "main" });
            ShowMain();
        }
    }

    /// <summary>
    /// The tray icon shows exactly when the tray setting is on.
    /// </summary>
    bool InTray => _settings.Tray;

    /// <summary>
    /// A left click on the icon or a click on a balloon brings the window back.
    /// </summary>
    void SetUpTray()
    {
        _tray = new NotifyIcon { Icon = base.Icon, Text = T["app.name"], Visible = InTray };
        _tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) ShowWindow();
        };
        _tray.BalloonTipClicked += (_, _) => ShowWindow();
        BuildTrayMenu();
    }

    /// <summary>
    /// Rebuilds the tray menu from the "tray" menu group in the current language. Dividers become
    /// separators, and hidden entries or entries without an id are skipped. The replaced menu is
    /// disposed after the swap.
    /// </summary>
    void BuildTrayMenu()
    {
        if (_tray is null) return;
        var menu = new ContextMenuStrip();
        foreach (MenuItemDef item in MupUi.Ledger().Groups.GetValueOrDefault("tray") ?? Array.Empty<MenuItemDef>())
        {
            if (item.Divider)
            {
                menu.Items.Add(new ToolStripSeparator());
                continue;
            }
            string? id = item.Id;
            if (id is null || item.Hidden) continue;
            var entry = new ToolStripMenuItem(T[item.Label]) { Tag = id };
            if (id == "show") entry.Font = new Font(entry.Font, FontStyle.Bold);
            entry.Click += async (_, _) =>
            {
                // Every command except quit and show first brings the window up, so whatever page
                // it opens is visible.
                if (id != "quit" && id != "show") ShowWindow();
                await _commands.RunAsync(id);
            };
            menu.Items.Add(entry);
        }
        // Enabled states are refreshed each time the menu opens, from the same CanRun the page
        // uses.
        menu.Opening += (_, _) =>
        {
            foreach (ToolStripItem entry in menu.Items)
            {
                if (entry.Tag is string tag) entry.Enabled = _commands.CanRun(tag);
            }
        };
        ContextMenuStrip? old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = menu;
        old?.Dispose();
        _tray.Text = T["app.name"];
    }

    /// <summary>
    /// Applies tray visibility, registers or removes startup, and saves settings.
    /// </summary>
    void ApplyTraySettings()
    {
        if (_tray is not null) _tray.Visible = InTray;
        MupInstall.SetStartup(_settings.StartWithWindows);
        SaveSettings();
    }

    /// <summary>
    /// Saves the window bounds before hiding, unless Opacity is 0. The hint balloon is shown only
    /// once ever; Balloon shows it only after Hide, when the window is no longer visible.
    /// </summary>
    void HideToTray()
    {
        if (Opacity > 0)
        {
            Rectangle bounds = NormalBounds;
            _settings.Window = [bounds.X, bounds.Y, bounds.Width, bounds.Height];
        }
        Hide();
        if (!_settings.TrayHintShown)
        {
            _settings.TrayHintShown = true;
            Balloon(T["tray.hint.title"], T["tray.hint"]);
        }
        _settings.Save();
    }

    /// <summary>
    /// Balloons appear only while the tray icon is visible and the window is hidden.
    /// </summary>
    void Balloon(string title, string text)
    {
        if (_tray is { Visible: true } && !Visible) _tray.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
    }

    public void ShowWindow()
    {
        // Cleared so the Shown handler does not hide a window the user asked to see.
        _startInTray = false;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    public void Quit()
    {
        // The flag makes OnWindowClosing close for real. Exit closes without it, so the tray check
        // there still applies.
        _quitting = true;
        Close();
    }

    public void Exit() => Close();

    async Task HelloAsync()
    {
        // Anything other than a Blocked reply from the server lets the app carry on.
        if (await MupServer.Current.HelloAsync(default) != ServerState.Blocked) return;
        MessageBox.Show(this, T["main.blocked"], T["shortcut.name"], MessageBoxButtons.OK, MessageBoxIcon.Warning);
        Quit();
    }

    void Listen()
    {
        // Another launch can ask this one to show or quit. Both requests are queued onto the UI
        // thread.
        _instance?.Listen(() => BeginInvokeSafe(ShowWindow), () => BeginInvokeSafe(Quit));
    }

    void BeginInvokeSafe(Action action)
    {
        // Drops the action when the window has no handle yet or is already disposed.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
    }

    /// <summary>
    /// Starts update checks once, and only when installed or in Preview. Old swapped-out
    /// executables are cleaned up 15 seconds after start. The periodic timer, the activation
    /// re-check and an immediate first check all go through CheckUpdateAsync.
    /// </summary>
    private void StartUpdates()
    {
        if (!AutoUpdates || _updateTimer is not null) return;

        string exe = MupInstall.Options.ExePath;
        if (!Preview)
        {
            // 남은 옛 실행 파일은 시작하고 잠시 뒤에 치운다.
            _ = Task.Run(async () => { await Task.Delay(TimeSpan.FromSeconds(15)); ExeSwap.CleanOld(exe); });
        }

        _updateTimer = new() { Interval = (int)_settings.UpdateCheckEvery.TotalMilliseconds };
        _updateTimer.Tick += (_, _) => CheckUpdateAsync();
        _updateTimer.Start();

        // 창을 다시 앞으로 가져오면, 마지막 확인에서 CheckOnActivate가 지났을 때 다시 묻는다.
        Activated += (_, _) => { if (DateTime.UtcNow - _lastCheck > CheckOnActivate) CheckUpdateAsync(); };

        CheckUpdateAsync();
    }

    /// <summary>
    /// When not installed, it only reports whether a newer version exists, and only for manual
    /// checks. When installed, it downloads a newer build if one is found and offers it. A
    /// LastError of "same" means the server answered with the current version.
    /// </summary>
    private async Task CheckUpdateAsync(bool manual = false)
    {
        if (_checking || _handedOver) return;
        if (!AutoUpdates && !manual) return;
        _checking = true;
        _lastCheck = DateTime.UtcNow;

        try
        {
            if (!AutoUpdates)
            {
                // 설치되지 않은 판은 새 버전이 있는지 알리기만 한다.
                (string? found, string? error) = await Task.Run(async () =>
                {
                    var updater = _updater.Value;
                    var check = await updater.CheckAsync();
                    return (check?.Manifest.Version, updater.LastError);
                });
                // Reports newer with its version, latest when the server matched, or failed.
                if (!IsDisposed) PostChecked(found is not null ? "newer" : error == "same" ? "latest" : "failed", found);
                return;
            }

            (ReadyUpdate? ready, bool reached) = await Task.Run(async () =>
            {
                var updater = _updater.Value;
                // Asks first for an update already downloaded, so a fresh check only downloads
                // something newer than that.
                var have = updater.Ready();                 // 먼저 있는 것을 묻는다
                var check = await updater.CheckAsync();
                // 서버에 닿았는지(새것이 있거나 같은 버전)는 따로 돌려준다.
                bool ok = check is not null || updater.LastError == "same";
                if (check is { } found && (have is null || found.Manifest.Parsed > have.Manifest.Parsed))
                {
                    var next = await updater.DownloadAsync(found.Manifest, found.Envelope);
                    // A failed download falls back to what was already downloaded.
                    return (next ?? have, ok);
                }
                return (have, ok);
            });

            if (IsDisposed) return;
            // The user is told only when the ready version differs from the one already offered.
            if (ready is not null && ready.Manifest.Version != _update?.Manifest.Version)
            {
                _update = ready;
                ShowMain();
                PostUpdate();
                Balloon(T["update.available"], ready.Manifest.Version);
            }
            else if (manual && _update is not null)
            {
                // 이미 받아 둔 새 버전이 있으면 다시 알린다.
                PostUpdate(force: true);
            }
            // Manual checks always get an answer: newer when an update is waiting, latest when the
            // server was reached, else failed.
            if (manual) PostChecked(_update is not null ? "newer" : reached ? "latest" : "failed", _update?.Manifest.Version);
        }
        finally { _checking = false; }
    }

    private void PostChecked(string result, string? version)
        => base.Post(new { type = "update.checked", result, version });

    public Task CheckUpdatesNowAsync() => CheckUpdateAsync(manual: true);

    /// <summary>
    /// False after the hand-over, once this process is on its way out.
    /// </summary>
    public bool CanCheckUpdates => !_handedOver;

    private void PostUpdate(bool force = false) => base.Post(new
    {
        type = "update",
        version = _update?.Manifest.Version,
        notes = _update?.Manifest.Notes,
        force,
    });

    /// <summary>
    /// Only in Ready, so no update starts during a sort or while a result is shown.
    /// </summary>
    public bool CanUpdate => _update is not null && _phase == Phase.Ready && !_handedOver;

    static bool AutoUpdates => MupInstall.IsInstalled || Preview;

    /// <summary>받아 둔 새 실행 파일로 바꾸고 새 프로세스에 넘긴다. 넘기지 못하면 되돌린다.</summary>
    public async Task UpdateAsync()
    {
        // Preview builds never swap executables and only report "preview".
        if (Preview)
        {
            base.Post(new { type = "update.checked", result = "preview", version = _update?.Manifest.Version });
            return;
        }
        if (!CanUpdate || _update is not { } update) return;

        string exe = MupInstall.Options.ExePath;

        // Bounds are saved first because the new process reads settings.Window in its constructor,
        // so it opens where this window was.
        Rectangle home = NormalBounds;
        _settings.Window = [home.X, home.Y, home.Width, home.Height];
        _settings.Save();
        string old;
        // Swap returns where the old executable went, which Revert needs. A failed swap leaves
        // nothing to undo.
        try { old = ExeSwap.Swap(exe, update.ExePath, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { UpdateFailed(); return; }
        _handedOver = true;

        // Created before the new process starts, so its signal cannot arrive before anything is
        // waiting for it. The ready handler's Handshake.Signal is the matching call.
        var started = Handshake.Create(MupInstall.InstanceName);
        try
        {
            // Releasing the single-instance claim lets the new process take it.
            _instance?.Dispose();                            // 단일 실행 자리를 새 프로세스에 넘긴다
            _instance = null;
            Hide();

            Process? next = null;
            try
            {
                next = Process.Start(new ProcessStartInfo(exe, "--updated")
                {
                    UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)!,
                });
            }
            catch (Win32Exception) { }
            // Waits up to 45 seconds for the signal. A process that failed to start skips the
            // wait.
            bool heard = next is not null &&
                // UI 스레드를 막지 않도록 기다림은 다른 스레드에서 한다.
                await Task.Run(() => started.WaitOne(TimeSpan.FromSeconds(45)));
            // Closes for real: _handedOver bypasses the tray and the bounds save in
            // OnWindowClosing.
            if (heard) { Close(); return; }

            // 새 프로세스가 열리지 않았거나 답하지 않았다. 남은 프로세스를 끝내고 되돌린다.
            try { if (next is not null && !next.HasExited) { next.Kill(); next.WaitForExit(5000); } }
            catch (InvalidOperationException) { }        // 이미 끝난 프로세스다
            catch (Win32Exception) { }
            // On failure, the swap is reverted, the single-instance claim is taken back, listening
            // restarts and the window returns. A revert error is ignored.
            try { ExeSwap.Revert(exe, old); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            _instance = SingleInstance.Claim(MupInstall.InstanceName);
            Listen();
            _handedOver = false;
            Show(); Activate();
            UpdateFailed();
        }
        finally { started?.Dispose(); }
    }

    // 받은 것을 버리고 실패를 알린다.
    void UpdateFailed()
    {
        // The update is discarded, so CanUpdate turns false, and the banner is cleared by posting
        // a null version.
        _update = null;
        _notice = T["update.failed"];
        ShowMain();
        PostUpdate();
    }

    void RefreshOnActivated(object? sender, EventArgs e)
    {
        // Refreshes only in Ready. PostMain's dedupe keeps repeated activations cheap.
        if (_phase == Phase.Ready) ShowMain();
    }

    void OnWindowClosing(object? sender, FormClosingEventArgs e)
    {
        // Any close, including a quit, is refused while Busy.
        e.Cancel = _phase == Phase.Busy;
        if (e.Cancel) return;
        // A user close with the tray on hides the window instead, unless Quit or an update
        // hand-over asked for a real close.
        if (InTray && e.CloseReason == CloseReason.UserClosing && !_quitting && !_handedOver)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }
        // Bounds are not saved when Opacity is 0 or after a hand-over, since UpdateAsync already
        // saved them.
        if (Opacity == 0 || _handedOver) return;
        Rectangle bounds = NormalBounds;
        _settings.Window = [bounds.X, bounds.Y, bounds.Width, bounds.Height];
        _settings.Save();
    }

    /// <summary>
    /// Hides right after the first show when started for the tray. The flag is cleared so later
    /// shows stay visible.
    /// </summary>
    void HideIfStartingInTray(object? sender, EventArgs e)
    {
        if (_startInTray)
        {
            _startInTray = false;
            Hide();
        }
    }

    void OnWindowClosed(object? sender, FormClosedEventArgs e)
    {
        if (_tray is not null)
        {
            // Hiding before disposing removes the icon from the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
        }
        // WatchDisplays adds its own FormClosed handler for the display timers and events.
        foreach (FolderWatch watch in _watches.Values) watch.Dispose();
    }

    void FitMinimumSizeOnDpi(object? sender, DpiChangedEventArgs e)
    {
        // Re-scales the logical minimum size for the new DPI.
        MinimumSize = LogicalToDeviceUnits(MinSize);
    }

    void FitMinimumSize(object? sender, EventArgs e)
    {
        MinimumSize = LogicalToDeviceUnits(MinSize);
    }

    /// <summary>
    /// A page button: its label and the command id it runs.
    /// </summary>
    sealed record Act(string Label, string Run);

    /// <summary>
    /// One row of the rules view. Count holds planned moves only on the first row for each folder.
    /// Exists tells whether the rule folder is already on disk, and Place and Path name the source
    /// and the full folder path.
    /// </summary>
    sealed record RuleRow(int Line, string Folder, IReadOnlyList<string> Extensions, IReadOnlyList<string> Patterns, int Count,
        IReadOnlyList<string> Notes, bool Exists, string Place, string Path);

    /// <summary>
    /// A main-page state. The tone values used here are "ready", "warn", "done" and "busy". Rules
    /// and Exclude are set only by Ready.
    /// </summary>
    sealed record View(string Tone, string Headline, string? Detail, IReadOnlyList<string> Lines, Act? Primary, Act? Secondary,
        IReadOnlyList<RuleRow>? Rules = null, ExcludeRow? Exclude = null);

    /// <summary>
    /// Exclude list entries with the number of files the current plan leaves out.
    /// </summary>
    sealed record ExcludeRow(IReadOnlyList<string> Extensions, IReadOnlyList<string> Patterns, int Count);

    enum Phase
    {
        /// <summary>
        /// Idle: rule edits and page changes are allowed.
        /// </summary>
        Ready,
        /// <summary>
        /// A sort, undo, restore or arrange is running. ShowMain, rule edits, closing and automatic
        /// ticks all hold off.
        /// </summary>
        Busy,
        /// <summary>
        /// A result view from the last sort or undo is shown until the user goes back or home.
        /// </summary>
        Done,
    }
}
