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
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    readonly Channel<JsonElement> _posted = Channel.CreateUnbounded<JsonElement>();
    readonly CancellationTokenSource _stop = new();
    MainForm _form = null!;
    Thread _ui = null!;

    public Uri Address { get; private set; } = null!;

    public static async Task<Window> OpenAsync()
    {
        Environment.SetEnvironmentVariable("WEBVIEW2_STUB_PORT", "0");
        var window = new Window();
        var shown = new TaskCompletionSource<string>();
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
        window._ui.SetApartmentState(ApartmentState.STA);
        window._ui.Start();
        window.Address = new Uri(await shown.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        await window.ListenAsync();
        return window;
    }

    async Task ListenAsync()
    {
        var response = await _http.GetAsync(new Uri(Address, "/__webview/events"), HttpCompletionOption.ResponseHeadersRead);
        var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
        _ = Task.Run(async () =>
        {
            while (await reader.ReadLineAsync(_stop.Token) is { } line)
                if (line.StartsWith("data: ")) await _posted.Writer.WriteAsync(JsonDocument.Parse(line[6..]).RootElement);
        });
    }

    public async Task SendAsync(object message) =>
        (await _http.PostAsync(new Uri(Address, "/__webview/message"), new StringContent(JsonSerializer.Serialize(message)))).EnsureSuccessStatusCode();

    /// <summary>The next message of this type the window posts, those before it passed over.</summary>
    public async Task<JsonElement> NextAsync(string type, Func<JsonElement, bool>? when = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        while (true)
        {
            var m = await _posted.Reader.ReadAsync(timeout.Token);
            if (m.TryGetProperty("type", out var t) && t.GetString() == type && (when is null || when(m))) return m;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _form.BeginInvoke(_form.Quit);
        await Task.Run(() => _ui.Join(TimeSpan.FromSeconds(30)));
        _http.Dispose();
    }
}

public class AppTests
{
    [Fact]
    public async Task EveryCommandIsInTheMenusAndEveryLabelInBothLanguages()
    {
        var ko = MupUi.Language("ko");
        var en = MupUi.Language("en");
        Assert.Empty(MupUi.Ledger().Check(MupUi.Register(null!).Ids, [ko, en]));
        Assert.Equal(ko.Keys.Order(), en.Keys.Order());
    }

    [Fact]
    public async Task TheWindowShowsTheDesktopAndSortsIt()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string file = Path.Combine(desktop, "mup-test-report.pdf");
        File.WriteAllText(file, "report");
        var before = Directory.GetDirectories(desktop).ToHashSet();
        await using var window = await Window.OpenAsync();
        try
        {
            var page = await new HttpClient().GetStringAsync(window.Address);
            Assert.Contains("window.chrome.webview", page);

            await window.SendAsync(new { cmd = "ready" });
            var init = await window.NextAsync("init");
            Assert.True(init.GetProperty("strings").TryGetProperty("main.sort", out _));
            var main = await window.NextAsync("main");
            Assert.Equal(desktop, main.GetProperty("places")[0].GetProperty("path").GetString());
            Assert.Equal("sort", main.GetProperty("primary").GetProperty("run").GetString());
            var row = main.GetProperty("rules").EnumerateArray().First(r => r.GetProperty("extensions").EnumerateArray().Any(e => e.GetString() == "pdf"));
            Assert.Equal(1, row.GetProperty("count").GetInt32());

            await window.SendAsync(new { cmd = "run", id = "sort" });
            var done = await window.NextAsync("main", m => m.GetProperty("secondary").ValueKind == JsonValueKind.Object);
            Assert.Equal("undo", done.GetProperty("secondary").GetProperty("run").GetString());
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(desktop, row.GetProperty("folder").GetString()!, "mup-test-report.pdf")));
        }
        finally
        {
            File.Delete(file);
            foreach (string made in Directory.GetDirectories(desktop).Where(d => !before.Contains(d))) Directory.Delete(made, true);
        }
    }
}
