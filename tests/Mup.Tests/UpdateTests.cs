/*
 * Tests the update library and the app API client against an ECDSA key made in memory and a
 * loopback server. A manifest is serialized from an anonymous object and sealed with the private
 * key into an envelope; Open takes the envelope, the public key PEM and the expected app name, and
 * returns the manifest or null with a short reason in why. Updater checks a feed for a newer
 * sealed manifest, downloads the named file, checks it and keeps it under the update folder, while
 * AppServer sends hello and check reports. Tests that sign or verify are skipped where the key
 * cannot be made.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Welsarel.Connect;
using Welsarel.Update;
using Xunit;

namespace Mup.Tests;

public class UpdateTests
{
    /// <summary>
    /// Lazy so that making the key is tried only once; a CryptographicException becomes null, which
    /// turns HasEcdsa false and skips the signing tests instead of failing them.
    /// </summary>
    static readonly Lazy<ECDsa?> Made = new(() =>
    {
        try { return ECDsa.Create(ECCurve.NamedCurves.nistP256); }
        catch (CryptographicException) { return null; }
    });

    /// <summary>
    /// Used only by tests that run when HasEcdsa is true, so the value is never null there.
    /// </summary>
    static ECDsa Key => Made.Value!;

    /// <summary>Wine's CNG has no ECDSA; the tests that sign or verify need it.</summary>
    public static bool HasEcdsa => Made.Value is not null;

    const string NoEcdsa = "this platform's CNG has no ECDSA P-256 (Wine without the ncrypt stand-in), so nothing can be signed or verified";

    static string PublicPem => Key.ExportSubjectPublicKeyInfoPem();

    static byte[] Manifest(object fields) => JsonSerializer.SerializeToUtf8Bytes(fields);

    /// <summary>
    /// Size and lower-case hex SHA-256 are taken from the exe bytes, so a download of the same
    /// bytes matches; version 1.1.0 is above the 1.0.0 the updaters run.
    /// </summary>
    static object Fields(byte[] exe, string version = "1.1.0", string app = "mupt", string file = "mupt-1.1.0.exe") => new
    {
        app, version, file, size = (long)exe.Length,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(exe)),
        date = "2026-12-01", notes = new[] { "고침" },
    };

    [Fact(SkipUnless = nameof(HasEcdsa), Skip = NoEcdsa)]
    public async Task ASealedManifestOpensAndATamperedOneDoesNot()
    {
        byte[] exe = [1, 2, 3];
        byte[] envelope = UpdateManifest.Seal(Manifest(Fields(exe)), Key);
        var m = UpdateManifest.Open(envelope, PublicPem, "mupt", out string? why);
        Assert.Null(why);
        Assert.Equal(("1.1.0", "mupt-1.1.0.exe", 3L), (m!.Version, m.File, m.Size));
        Assert.Equal(["고침"], m.Notes);

        string text = Encoding.UTF8.GetString(envelope);
        using var doc = JsonDocument.Parse(text);
        byte[] payload = Convert.FromBase64String(doc.RootElement.GetProperty("p").GetString()!);
        // Flips one bit in the decoded payload and reseals it with the old signature, so only the
        // signature check can catch the change.
        payload[10] ^= 1;
        byte[] tampered = JsonSerializer.SerializeToUtf8Bytes(new { v = 1, p = Convert.ToBase64String(payload), s = doc.RootElement.GetProperty("s").GetString() });
        Assert.Null(UpdateManifest.Open(tampered, PublicPem, "mupt", out why));
        Assert.Equal("signature", why);
    }

    [Fact]
    public async Task AnEnvelopeThatIsNotOneIsRefusedBeforeItsSignature()
    {
        // Only gives Open a key; every envelope below is refused before any signature is checked.
        const string pem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE\n-----END PUBLIC KEY-----";
        // Missing p and s gives envelope, and a p that is not base64 gives envelope too.
        Assert.Null(UpdateManifest.Open(Encoding.UTF8.GetBytes("{\"v\":1}"), pem, "mupt", out string? why));
        Assert.Equal("envelope", why);
        Assert.Null(UpdateManifest.Open(Encoding.UTF8.GetBytes("{\"v\":1,\"p\":\"%%\",\"s\":\"\"}"), pem, "mupt", out why));
        Assert.Equal("envelope", why);
        // One byte over MaxEnvelope is refused as size.
        Assert.Null(UpdateManifest.Open(new byte[UpdateManifest.MaxEnvelope + 1], pem, "mupt", out why));
        Assert.Equal("size", why);
    }

    [Fact(SkipUnless = nameof(HasEcdsa), Skip = NoEcdsa)]
    public async Task AManifestThatIsSignedButWrongIsRefused()
    {
        (string App, string File, long Size, string Version, string Reason)[] cases =
        [
            ("other", "mupt-1.1.0.exe", 3, "1.1.0", "app"),
            ("mupt", "../mupt.exe", 3, "1.1.0", "file"),
            ("mupt", "mupt.exe", UpdateManifest.MaxSize + 1, "1.1.0", "size"),
            ("mupt", "mupt.exe", 3, "one", "version"),
        ];
        // Each case breaks one field and names the reason expected: another app, a file name with
        // a path in it, a size over MaxSize, and a version that is not a number.
        foreach (var c in cases)
        {
            var fields = new { app = c.App, version = c.Version, file = c.File, size = c.Size, sha256 = new string('a', 64) };
            Assert.Null(UpdateManifest.Open(UpdateManifest.Seal(Manifest(fields), Key), PublicPem, "mupt", out string? why));
            Assert.Equal(c.Reason, why);
        }
    }

    [Fact(SkipUnless = nameof(HasEcdsa), Skip = NoEcdsa)]
    public async Task AnUpdateIsCheckedDownloadedVerifiedAndKept()
    {
        using var dir = new TempDir();
        byte[] exe = Encoding.UTF8.GetBytes("new exe");
        byte[] envelope = UpdateManifest.Seal(Manifest(Fields(exe)), Key);
        // The feed serves the exact bytes the manifest describes, so the hash matches.
        byte[] served = exe;
        using var server = new Loopback((_, path, _) => path switch
        {
            "/feed/manifest.json" => (200, envelope),
            "/feed/mupt-1.1.0.exe" => (200, served),
            _ => (404, []),
        });
        // The feed sits under feed/, so the manifest and the exe are fetched from /feed/; the
        // running version 1.0.0 is below the manifest's 1.1.0.
        var options = new UpdateOptions("mupt", "1.0.0", new Uri(server.Base, "feed/"), PublicPem, dir["update"]);
        var updater = Updater.For(options);

        var found = await updater.CheckAsync();
        Assert.Equal("1.1.0", found!.Value.Manifest.Version);
        // The download gets both the manifest and the envelope it came in.
        var ready = await updater.DownloadAsync(found.Value.Manifest, found.Value.Envelope);
        Assert.Equal(exe, File.ReadAllBytes(ready!.ExePath));
        // What was kept is checked again from disk on the next start.
        Assert.Equal(ready.ExePath, new Updater(options, new HttpClient()).Ready()!.ExePath);

        // The same version running: nothing newer.
        Assert.Null(await Updater.For(options with { CurrentVersion = "1.1.0" }).CheckAsync());
    }

    [Fact(SkipUnless = nameof(HasEcdsa), Skip = NoEcdsa)]
    public async Task ADownloadWithTheWrongHashIsRefusedAndNotKept()
    {
        using var dir = new TempDir();
        byte[] exe = Encoding.UTF8.GetBytes("new exe");
        byte[] envelope = UpdateManifest.Seal(Manifest(Fields(exe)), Key);
        // Every path but the manifest answers with other bytes, so the downloaded file fails its
        // hash.
        using var server = new Loopback((_, path, _) => path == "/manifest.json" ? (200, envelope) : (200, Encoding.UTF8.GetBytes("bad exe")));
        var updater = Updater.For(new UpdateOptions("mupt", "1.0.0", server.Base, PublicPem, dir["update"]));

        var found = await updater.CheckAsync();
        Assert.Null(await updater.DownloadAsync(found!.Value.Manifest, found.Value.Envelope));
        Assert.Equal("sha256", updater.LastError);
        // Nothing is left in the update folder, and Ready finds no update kept.
        Assert.Empty(Directory.GetFiles(dir["update"]));
        Assert.Null(updater.Ready());
    }

    [Fact]
    public async Task HelloTellsOkBlockedAndUnreachable()
    {
        var device = new DeviceInfo("id1", "PC", "Windows 11");
        string state = "ok";
        // The handler reads state on each request, so hello answers ok or blocked as the test sets
        // it; down, or any other path, answers 503.
        using var server = new Loopback((_, path, _) => path == "/api/hello" && state != "down" ? Loopback.Text(200, $"{{\"state\":\"{state}\"}}") : (503, []));
        var api = AppServer.For("mupt", "1.0.0", device, new Uri(server.Base, "api/"));

        Assert.Equal(ServerState.Ok, await api.HelloAsync());
        state = "blocked";
        Assert.Equal(ServerState.Blocked, await api.HelloAsync());
        // Requests[0] is the first hello; it carries the device id and the PC name from
        // DeviceInfo.
        var sent = JsonDocument.Parse(server.Requests[0].Body).RootElement;
        Assert.Equal(("id1", "PC"), (sent.GetProperty("device").GetString(), sent.GetProperty("pc_name").GetString()));

        // A server that errs counts as not reached.
        state = "down";
        Assert.Equal(ServerState.Unreachable, await api.HelloAsync());
        // A check report sent to the failing server returns false.
        Assert.False(await api.ReportCheckAsync("Programs", []));
    }

    [Fact]
    public async Task TheCheckReportCarriesItsSteps()
    {
        // Answers 200 with {} on every path; the base has no api/ here, so the report goes to
        // /check.
        using var server = new Loopback((_, _, _) => Loopback.Text(200, "{}"));
        var api = AppServer.For("mupt", "1.0.0", new DeviceInfo("id1", "PC", "W"), server.Base);
        Assert.True(await api.ReportCheckAsync("Desktop", [new CheckStep("쓰기", true), new CheckStep("옮기기", false, "IOException")]));
        var sent = JsonDocument.Parse(server.Requests.Single(r => r.Path == "/check").Body).RootElement;
        Assert.Equal("Desktop", sent.GetProperty("location").GetString());
        // The second step carries its detail and ok set to false.
        Assert.Equal("IOException", sent.GetProperty("steps")[1].GetProperty("detail").GetString());
        Assert.False(sent.GetProperty("steps")[1].GetProperty("ok").GetBoolean());
    }
}
