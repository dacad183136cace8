using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Web.WebView2.WinForms;
using Mup.App;
using Mup.Core;
using Xunit;

namespace Mup.Tests;

/// <summary>
/// The window as Program makes it, on a UI thread of its own, talked to as its page talks to it:
/// through the WebView2 stand-in's loopback address.
/// </summary>
public sealed class Window : IAsyncDisposable
{
    /// <summary>What the app API the window says hello to answers (MUP_API_BASE points the window at it).</summary>
    public static string ApiState = "ok";

    /// <summary>
    /// A path ending in /hello gets {"state":...} built from ApiState, and every other path gets an
    /// empty JSON object. The string is built each time the handler runs, so it reflects ApiState
    /// at that moment.
    /// </summary>
    public static readonly Loopback Api = new((_, path, _) => path.EndsWith("/hello") ? Loopback.Text(200, $"{{\"state\":\"{ApiState}\"}}") : Loopback.Text(200, "{}"));

    /// <summary>
    /// There is no client timeout because the events request stays open for the window's whole
    /// life. The other waits carry their own limits: 60 s in OpenAsync and 90 s in NextAsync.
    /// </summary>
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Only the ListenAsync reader task fills this, with each data line of the event stream.
    /// Because it is unbounded, writes complete without waiting for a slow test.
    /// </summary>
    readonly Channel<JsonElement> _posted = Channel.CreateUnbounded<JsonElement>();
    /// <summary>
    /// DisposeAsync cancels this to end the reader loop.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// These are set on the UI thread inside its body, so other threads touch the form only through
    /// Invoke or BeginInvoke.
    /// </summary>
    MainForm _form = null!;
    Thread _ui = null!;

    public Uri Address { get; private set; } = null!;

    /// <summary>
    /// The window of a first start: no settings, rules or history yet, but for what <paramref name="preset"/>
    /// sets; or, with <paramref name="again"/>, the next start of the same user.
    /// </summary>
    public static async Task<Window> OpenAsync(Action<MupSettings>? preset = null, bool again = false)
    {
        // mup.exe itself, from the tests that run it, would share this user's folders.
        Welsarel.Update.SingleInstance.RequestQuit("mup", TimeSpan.FromSeconds(20));
        // A first start wipes both user folders so that settings, rules and history begin empty.
        // With again set, whatever an earlier window saved is kept.
        if (!again)
            foreach (string folder in new[] { MupIdentity.Current.RoamingFolder, MupIdentity.Current.LocalFolder })
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
        // The preset is saved before the UI thread calls MupSettings.Load, so the form starts with
        // it.
        if (preset is not null)
        {
            var settings = new MupSettings();
            preset(settings);
            settings.Save();
        }
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_PORT", "0");
        Environment.SetEnvironmentVariable("MUP_API_BASE", new Uri(Api.Base, "api/").ToString());
        var window = new Window();
        var shown = new TaskCompletionSource<string>();
        // The form is built and run on this thread, which owns its handle and message loop.
        // Application.Run returns, and the thread ends, when the form closes.
        window._ui = new Thread(() =>
        {
            var (settings, repaired) = MupSettings.Load();
            MupUi.Use(settings.Language);
            window._form = new MainForm(settings, repaired, null, null, false, false);
            window._form.Shown += async (_, _) =>
            {
                var web = window._form.Controls.OfType<WebView2>().Single();
                while (web.Text.Length == 0) await Task.Delay(50);
                shown.SetResult(web.Text);
            };
            Application.Run(window._form);
        });
        // WinForms expects a single-threaded apartment, and the apartment must be set before
        // Start.
        window._ui.SetApartmentState(ApartmentState.STA);
        window._ui.Start();
        // This throws TimeoutException if no address appears within 60 seconds.
        window.Address = new Uri(await shown.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        await window.ListenAsync();
        return window;
    }

    async Task ListenAsync()
    {
        // With ResponseHeadersRead the call returns once the headers arrive, leaving the body as a
        // live stream.
        var response = await _http.GetAsync(new Uri(Address, "/__webview/events"), HttpCompletionOption.ResponseHeadersRead);
        var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        _ = Task.Run(async () =>
        {
            // Only data: lines carry messages; comment lines, blank separators and event: lines
            // are skipped. line[6..] drops the six-character prefix before parsing. The loop ends
            // when the stream closes or _stop is cancelled.
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
                if (line.StartsWith("data: ")) await _posted.Writer.WriteAsync(JsonDocument.Parse(line[6..]).RootElement);
        });
    }

    /// <summary>Sends the page's <c>ready</c> and returns the first view of the place.</summary>
    public async Task<JsonElement> ReadyAsync()
    {
        await SendAsync(new { cmd = "ready" });
        // Any messages posted before the first main view, such as init, are read and discarded.
        return await NextAsync("main");
    }

    public async Task SendAsync(object message) =>
        (await _http.PostAsync(new Uri(Address, "/__webview/message"), new StringContent(JsonSerializer.Serialize(message)))).EnsureSuccessStatusCode();

    /// <summary>The next message of this type the window posts, those before it passed over.</summary>
    public async Task<JsonElement> NextAsync(string type, Func<JsonElement, bool>? when = null)
    {
        // The 90-second limit covers the whole search; when it expires, ReadAsync throws
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        while (true)
        {
            var m = await _posted.Reader.ReadAsync(timeout.Token);
            // A skipped message is gone for good. A test must therefore ask for messages in the
            // order the window posts them, or use when to pass over stale views.
            if (m.TryGetProperty("type", out var t) && t.GetString() == type && (when is null || when(m))) return m;
        }
    }

    /// <summary>Whether the window is hidden, once it has had a moment to hide or show.</summary>
    public async Task<bool> HiddenAsync()
    {
        // There is a fixed one-second wait for hiding or showing to take effect. Visible is then
        // read on the UI thread, which owns the form.
        await Task.Delay(1000);
        return !(bool)_form.Invoke(() => _form.Visible);
    }

    /// <summary>Whether the window has closed by itself.</summary>
    public Task<bool> EndedAsync() => Task.Run(() => _ui.Join(TimeSpan.FromSeconds(30)));

    public async ValueTask DisposeAsync()
    {
        // The reader loop is stopped first, then the form is asked to quit on its own thread.
        _stop.Cancel();
        try { _form.BeginInvoke(_form.Quit); }
        catch (InvalidOperationException) { } // closed already
        // This waits up to 30 seconds for the message loop to end. The client is disposed last,
        // which also closes the event stream.
        await Task.Run(() => _ui.Join(TimeSpan.FromSeconds(30)));
        _http.Dispose();
    }
}

/// <summary>
/// Each test opens its own window, which by default wipes the user folders first, so no test
/// depends on another's settings or rules.
/// </summary>
public class AppTests
{
    [Fact]
    public async Task EveryCommandIsInTheMenusAndEveryLabelInBothLanguages()
    {
        var ko = MupUi.Language("ko");
        var en = MupUi.Language("en");
        // Register(null!).Ids supplies the command ids, and Check must report nothing for them
        // against both tables. The next assertion requires both tables to hold the same keys,
        // whatever their order.
        Assert.Empty(MupUi.Ledger().Check(MupUi.Register(null!).Ids, [ko, en]));
        Assert.Equal(ko.Keys.Order(), en.Keys.Order());
    }

    [Fact]
    public async Task TheWindowShowsTheDesktopAndSortsIt()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The file goes on the real Desktop. before records the existing folders so that the
        // finally removes only folders the sort made.
        string file = Path.Combine(desktop, "mup-test-report.pdf");
        File.WriteAllText(file, "report");
        var before = Directory.GetDirectories(desktop).ToHashSet();
        // Because the window is declared outside the try, it is disposed only after the finally's
        // cleanup has run.
        await using var window = await Window.OpenAsync();
        try
        {
            var page = await new HttpClient().GetStringAsync(window.Address);
            Assert.Contains("window.chrome.webview", page);

            await window.SendAsync(new { cmd = "ready" });
            // After ready the window posts init before main, and reading them in this order keeps
            // either from being discarded.
            var init = await window.NextAsync("init");
            Assert.True(init.GetProperty("strings").TryGetProperty("main.sort", out _));
            var main = await window.NextAsync("main");
            Assert.Equal(desktop, main.GetProperty("places")[0].GetProperty("path").GetString());
            Assert.Equal("sort", main.GetProperty("primary").GetProperty("run").GetString());
            var row = main.GetProperty("rules").EnumerateArray().First(r => r.GetProperty("extensions").EnumerateArray().Any(e => e.GetString() == "pdf"));
            // count is expected to be 1, for the report written above.
            Assert.Equal(1, row.GetProperty("count").GetInt32());

            await window.SendAsync(new { cmd = "run", id = "sort" });
            // The filter passes over main views that have no secondary object and waits for the
            // one offering undo after the sort.
            var done = await window.NextAsync("main", m => m.GetProperty("secondary").ValueKind == JsonValueKind.Object);
            Assert.Equal("undo", done.GetProperty("secondary").GetProperty("run").GetString());
            Assert.False(File.Exists(file));
            // The report lands in the Desktop subfolder named by the rule row's folder field.
            Assert.True(File.Exists(Path.Combine(desktop, row.GetProperty("folder").GetString()!, "mup-test-report.pdf")));
        }
        finally
        {
            // File.Delete does not throw when the sort has already moved the file away.
            File.Delete(file);
            foreach (string made in Directory.GetDirectories(desktop).Where(d => !before.Contains(d))) Directory.Delete(made, true);
        }
    }

    static string Downloads => Welsarel.Windows.KnownFolders.Downloads!;

    /// <summary>
    /// This returns the line of the row for folder. First throws when no row has that folder, so
    /// any predicate built on this expects the folder to be present.
    /// </summary>
    static int Line(JsonElement main, string folder) =>
        main.GetProperty("rules").EnumerateArray().First(r => r.GetProperty("folder").GetString() == folder).GetProperty("line").GetInt32();

    /// <summary>
    /// The row's extensions, as strings, in the order the window lists them.
    /// </summary>
    static string[] Items(JsonElement main, string folder) =>
        main.GetProperty("rules").EnumerateArray().First(r => r.GetProperty("folder").GetString() == folder)
            .GetProperty("extensions").EnumerateArray().Select(e => e.GetString()!).ToArray();

    [Fact]
    public async Task RulesAreEditedFromThePageAndARefusedEditShowsItsNote()
    {
        await using var window = await Window.OpenAsync();
        var main = await window.ReadyAsync();
        // Line numbers come from the first view, and later commands address rows by them.
        int music = Line(main, "Music"), pictures = Line(main, "Pictures");

        await window.SendAsync(new { cmd = "rule.add", line = music, item = "flacc" });
        main = await window.NextAsync("main");
        Assert.Contains("flacc", Items(main, "Music"));
        // The window posts the updated view before the note, so they are read in that order.
        Assert.Contains("flac", (await window.NextAsync("rule.note")).GetProperty("text").GetString());

        await window.SendAsync(new { cmd = "rule.add", line = pictures, item = "PDF" });
        var note = await window.NextAsync("rule.note");
        Assert.False(note.GetProperty("changed").GetBoolean());
        Assert.Contains("Documents", note.GetProperty("text").GetString());

        // The replace and remove steps each wait with a filter, because views from earlier
        // commands may still be queued.
        await window.SendAsync(new { cmd = "rule.replace", line = music, item = "flacc", pattern = false, value = "opus" });
        main = await window.NextAsync("main", m => Items(m, "Music").Contains("opus"));
        await window.SendAsync(new { cmd = "rule.select", line = music, item = "opus", pattern = false });
        await window.SendAsync(new { cmd = "run", id = "item-remove" });
        main = await window.NextAsync("main", m => !Items(m, "Music").Contains("opus"));

        await window.SendAsync(new { cmd = "folder.add", name = "Notes", after = 1 });
        main = await window.NextAsync("main");
        Assert.Equal(2, Line(main, "Notes"));
        await window.SendAsync(new { cmd = "folder.rename", line = 2, name = "Memos" });
        await window.SendAsync(new { cmd = "rule.move", line = 2, target = 1, after = false });
        main = await window.NextAsync("main", m => Line(m, "Memos") == 1);
        await window.SendAsync(new { cmd = "folder.select", line = 1 });
        await window.SendAsync(new { cmd = "run", id = "folder-remove" });
        // This checks with All instead of Line, which would throw once Memos is gone.
        main = await window.NextAsync("main", m => m.GetProperty("rules").EnumerateArray().All(r => r.GetProperty("folder").GetString() != "Memos"));

        await window.SendAsync(new { cmd = "run", id = "rules-undo" });
        await window.NextAsync("main", m => Line(m, "Memos") == 1);
        // Line -1 addresses the exclude list, where the pattern *.ini shows up as the extension
        // ini.
        await window.SendAsync(new { cmd = "rule.add", line = -1, item = "*.ini" });
        main = await window.NextAsync("main", m => m.GetProperty("exclude").GetProperty("extensions").EnumerateArray().Any(e => e.GetString() == "ini"));
        // Reset empties the excludes, restores the eight default folders in this order, and writes
        // them to RulesPath, which is then checked on disk.
        await window.SendAsync(new { cmd = "run", id = "rules-reset" });
        main = await window.NextAsync("main", m => m.GetProperty("exclude").GetProperty("extensions").GetArrayLength() == 0);
        Assert.Equal(["Documents", "Sheets and Slides", "Pictures", "Music", "Videos", "Archives", "Installers", "Shortcuts"],
            main.GetProperty("rules").EnumerateArray().Select(r => r.GetProperty("folder").GetString()));
        Assert.Equal(8, Mup.Core.Rules.RuleBook.FromJson(File.ReadAllText(MupIdentity.RulesPath)).Entries.Count);
    }

    [Fact]
    public async Task APreviewedSortSkipsWhatThePageSaysAndTheHistoryUndoesIt()
    {
        // Three files go in the real Downloads folder. One is excluded in the preview, one is
        // skipped at confirm, and only the report should move.
        string report = Path.Combine(Downloads, "report.pdf"), photo = Path.Combine(Downloads, "photo.jpg"), song = Path.Combine(Downloads, "song.mp3");
        foreach (string f in new[] { report, photo, song }) File.WriteAllText(f, f);
        var before = Directory.GetDirectories(Downloads).ToHashSet();
        try
        {
            // Here the window is disposed at the end of the try, before the finally deletes the
            // files.
            await using var window = await Window.OpenAsync();
            await window.ReadyAsync();
            await window.SendAsync(new { cmd = "place.set", path = Downloads });
            // The filter waits for the view where Downloads is the current place before previewing
            // it.
            await window.NextAsync("main", m => m.GetProperty("places").EnumerateArray().Any(p => p.GetProperty("current").GetBoolean() && p.GetProperty("path").GetString() == Downloads));

            await window.SendAsync(new { cmd = "run", id = "preview" });
            var preview = await window.NextAsync("preview");
            Assert.Equal(3, preview.GetProperty("groups").EnumerateArray().Sum(g => g.GetProperty("files").GetArrayLength()));
            // Selecting the photo and running file-exclude makes the window post a fresh preview
            // with the photo marked excluded.
            await window.SendAsync(new { cmd = "file.select", name = "photo.jpg", path = photo });
            await window.SendAsync(new { cmd = "run", id = "file-exclude" });
            preview = await window.NextAsync("preview");
            Assert.True(preview.GetProperty("groups").EnumerateArray().SelectMany(g => g.GetProperty("files").EnumerateArray())
                .Single(f => f.GetProperty("name").GetString() == "photo.jpg").GetProperty("excluded").GetBoolean());

            // skip lists full paths the page leaves out. With the photo excluded and the song
            // skipped, one file moves, so the headline contains 1.
            await window.SendAsync(new { cmd = "preview.confirm", skip = new[] { song } });
            var done = await window.NextAsync("main", m => m.GetProperty("tone").GetString() is "done" or "warn");
            Assert.Contains("1", done.GetProperty("headline").GetString());
            Assert.True(File.Exists(Path.Combine(Downloads, "Documents", "report.pdf")));
            Assert.True(File.Exists(photo) && File.Exists(song));

            await window.SendAsync(new { cmd = "run", id = "history" });
            // Single requires exactly one recorded run; undoing it empties the list and puts the
            // report back.
            var run = (await window.NextAsync("history")).GetProperty("runs").EnumerateArray().Single();
            Assert.Equal("report.pdf", run.GetProperty("files")[0].GetProperty("original").GetString());
            await window.SendAsync(new { cmd = "history.undo", id = run.GetProperty("id").GetString() });
            Assert.Equal(0, (await window.NextAsync("history")).GetProperty("runs").GetArrayLength());
            Assert.True(File.Exists(report));
        }
        finally
        {
            foreach (string f in new[] { report, photo, song }) File.Delete(f);
            foreach (string made in Directory.GetDirectories(Downloads).Where(d => !before.Contains(d))) Directory.Delete(made, true);
        }
    }

    [Fact]
    public async Task PlacesAndSettingsAreSetFromThePageAndKept()
    {
        await using var window = await Window.OpenAsync();
        await window.ReadyAsync();
        // Running places posts the settings data before the show message for the places page.
        await window.SendAsync(new { cmd = "run", id = "places" });
        var settings = await window.NextAsync("settings");
        Assert.Equal("places", (await window.NextAsync("show")).GetProperty("page").GetString());
        Assert.Contains(settings.GetProperty("places").EnumerateArray(), p => p.GetProperty("path").GetString() == Downloads);

        await window.SendAsync(new { cmd = "place.select", path = Downloads });
        // Turning on auto for a place also turns the tray on, as the next assertion expects.
        await window.SendAsync(new { cmd = "run", id = "place-auto" });
        settings = await window.NextAsync("settings", s => s.GetProperty("places").EnumerateArray().Any(p => p.GetProperty("auto").GetBoolean()));
        Assert.True(settings.GetProperty("tray").GetBoolean());
        // Six settings are sent back to back. Waiting for the view with the last one, theme light,
        // means all six have been applied.
        await window.SendAsync(new { cmd = "settings.autotiming", value = "fivepm" });
        await window.SendAsync(new { cmd = "settings.datefolders", value = "year" });
        await window.SendAsync(new { cmd = "settings.folderplace", value = "left" });
        await window.SendAsync(new { cmd = "settings.order", value = "date" });
        await window.SendAsync(new { cmd = "settings.displaychange", value = "off" });
        await window.SendAsync(new { cmd = "settings.theme", value = "light" });
        settings = await window.NextAsync("settings", s => s.GetProperty("theme").GetString() == "light");
        Assert.Equal(("fivepm", "year", "left", "date", "off"), (settings.GetProperty("autoTiming").GetString(), settings.GetProperty("dateFolders").GetString(),
            settings.GetProperty("folderPlace").GetString(), settings.GetProperty("order").GetString(), settings.GetProperty("displayChange").GetString()));

        // Changing the language makes the window post init again with the new language.
        await window.SendAsync(new { cmd = "settings.language", value = "ko" });
        Assert.Equal("ko", (await window.NextAsync("init")).GetProperty("lang").GetString());
        // These values are read back from disk, so they prove the choices were saved and not only
        // shown.
        var kept = MupSettings.Load().Value;
        Assert.Equal(("ko", DateFolders.Year, AutoTiming.FivePm), (kept.Language, kept.DateFolders, kept.AutoTiming));
        Assert.Equal([Downloads], kept.AutoPlaces);
    }

    [Fact]
    public async Task WithTheTrayOnClosingTheWindowHidesItWithAHintOnce()
    {
        await using var window = await Window.OpenAsync();
        await window.ReadyAsync();
        // With the tray on, exit hides the window instead of closing it and saves the hint flag;
        // show brings the window back.
        await window.SendAsync(new { cmd = "settings.tray", value = "on" });
        await window.NextAsync("settings", s => s.GetProperty("tray").GetBoolean());
        await window.SendAsync(new { cmd = "run", id = "exit" });
        Assert.True(await window.HiddenAsync());
        Assert.True(MupSettings.Load().Value.TrayHintShown);
        await window.SendAsync(new { cmd = "run", id = "show" });
        Assert.False(await window.HiddenAsync());
    }
}
