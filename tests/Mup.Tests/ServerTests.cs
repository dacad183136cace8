/*
 * Runs the app against a loopback API and update feed, and checks what it sends and shows: the
 * hello on every start, the answer to an update check, and the school check with and without a
 * blocked device. Window.ApiState and the MUP_UPDATE_BASE environment variable are shared
 * settings, so each test that changes one puts it back in a finally block. The API request log is
 * shared too, so each test first takes its count and then looks only at the requests that came
 * after.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Mup.App;
using Welsarel.Update;
using Xunit;

namespace Mup.Tests;

/// <summary>The jobs that talk to the app API and the update feed, each against a loopback server.</summary>
public class ServerTests
{
    [Fact]
    public async Task EveryStartSaysHelloAndABlockedDeviceIsToldAndTheWindowCloses()
    {
        // Set before the window opens so that the hello sent on start gets the blocked answer.
        Window.ApiState = "blocked";
        try
        {
            await using var window = await Window.OpenAsync();
            // The request log is shared across tests, so only the requests after this count belong
            // to this start.
            int before = Window.Api.Requests.Count;
            await window.ReadyAsync();
            // The blocked device is told with a dialog; pressing it by the name from MupUi.Current
            // is what lets the window end.
            Assert.True(await Dialogs.PressAsync(MupUi.Current["shortcut.name"]));
            Assert.True(await window.EndedAsync());
            // Single fails the test if hello was sent zero times or more than once during this
            // start.
            var hello = JsonDocument.Parse(Window.Api.Requests.Skip(before).Single(r => r.Path == "/api/hello").Body).RootElement;
            Assert.Equal(MainVersion, hello.GetProperty("version").GetString());
            // The device id is checked only by its length, 32 characters.
            Assert.Equal(32, hello.GetProperty("device").GetString()!.Length);
        }
        finally { Window.ApiState = "ok"; }
    }

    static string MainVersion => typeof(MainForm).Assembly.GetName().Version!.ToString(3);

    [Fact]
    public async Task CheckNowAnswersNewerLatestOrFailed()
    {
        // The private key read from update-key.private.pem in the test output folder signs every
        // manifest the feed serves.
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.private.pem")));
        byte[]? envelope = null;
        // The handler reads envelope on each request, so CheckAsync can change what the feed
        // serves; with envelope null, /manifest.json answers 404.
        using var feed = new Loopback((_, path, _) => path == "/manifest.json" && envelope is not null ? (200, envelope) : (404, []));
        // Points the app at this feed, and must be set before the window opens.
        Environment.SetEnvironmentVariable("MUP_UPDATE_BASE", feed.Base.ToString());
        try
        {
            await using var window = await Window.OpenAsync();
            await window.ReadyAsync();
            async Task<(string?, string?)> CheckAsync(string? version)
            {
                // A null version clears the envelope, so the feed answers 404. The 64 zeros only
                // fill the sha256 field, since only the check is asked for.
                envelope = version is null ? null : UpdateManifest.Seal(JsonSerializer.SerializeToUtf8Bytes(
                    new { app = "mup", version, file = "mup.exe", size = 1, sha256 = new string('0', 64) }), key);
                await window.SendAsync(new { cmd = "run", id = "update-check" });
                var checkedNow = await window.NextAsync("update.checked");
                return (checkedNow.GetProperty("result").GetString(), checkedNow.GetProperty("version").GetString());
            }
            // 9.0.0 is above the running version and gives newer with that version; the running
            // version gives latest with no version; no manifest gives failed.
            Assert.Equal(("newer", "9.0.0"), await CheckAsync("9.0.0"));
            Assert.Equal(("latest", null), await CheckAsync(MainVersion));
            Assert.Equal(("failed", null), await CheckAsync(null));
        }
        finally { Environment.SetEnvironmentVariable("MUP_UPDATE_BASE", null); }
    }

    [Fact]
    public async Task TheSchoolCheckRunsItsStepsShowsThemAndReportsThem()
    {
        int before = Window.Api.Requests.Count;
        // Starts the exe with --school-check against the same loopback API, rooted at api/.
        using var mup = MupExe.Start("--school-check", new Uri(Window.Api.Base, "api/"));
        // Waits up to 120 seconds for the dialog with this title and presses it; the process then
        // gets 60 seconds to exit.
        Assert.True(await Dialogs.PressAsync("mup 학교 PC 확인", seconds: 120));
        Assert.True(mup.WaitForExit(60_000));
        var check = JsonDocument.Parse(Window.Api.Requests.Skip(before).Single(r => r.Path == "/api/check").Body).RootElement;
        var steps = check.GetProperty("steps").EnumerateArray().ToList();
        // Every step must be ok; on failure the message names the step and its detail.
        Assert.All(steps, s => Assert.True(s.GetProperty("ok").GetBoolean(), s.GetProperty("step").GetString() + " " + s.GetProperty("detail").GetString()));
        Assert.Contains(steps, s => s.GetProperty("step").GetString() == "되돌리기");
        Assert.Equal("기타", check.GetProperty("location").GetString());
    }

    [Fact]
    public async Task ABlockedDeviceIsToldBeforeTheSchoolCheckTouchesAnything()
    {
        Window.ApiState = "blocked";
        try
        {
            int before = Window.Api.Requests.Count;
            using var mup = MupExe.Start("--school-check", new Uri(Window.Api.Base, "api/"));
            Assert.True(await Dialogs.PressAsync("mup", seconds: 120));
            Assert.True(mup.WaitForExit(60_000));
            // A blocked device gets only the hello: no check report follows it.
            Assert.Equal(["/api/hello"], Window.Api.Requests.Skip(before).Select(r => r.Path));
        }
        finally { Window.ApiState = "ok"; }
    }
}
