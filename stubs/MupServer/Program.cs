// Stand-in for the two servers mup talks to, on a loopback address: the app API (POST hello and check,
// snake_case JSON, as Welsarel.Connect.AppServer sends them) and the update feed (GET manifest.json and
// the exe it names, as Welsarel.Update.Updater asks for them). hello answers the state the server was
// started with; check keeps each report it receives as a file; manifest.json is sealed with the
// project's own UpdateManifest.Seal over the exe it is given, signed with the private half of the key
// whose public half is Mup.App's update-key.pem. A release build carries the maker's own key instead.
using System.Security.Cryptography;
using System.Text.Json;
using Welsarel.Update;

string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

int port = int.Parse(Arg("--port", "8760"));
string state = Arg("--state", "ok");
string reports = Path.GetFullPath(Arg("--reports", "out/checks"));
string? exe = Arg("--exe", "") is { Length: > 0 } given ? Path.GetFullPath(given) : null;
string keyFile = Arg("--key", Path.Combine(AppContext.BaseDirectory, "update-key.private.pem"));

byte[]? envelope = null;
if (exe is not null)
{
    var manifest = new UpdateManifest("mup", Arg("--version", "0.0.0"), Arg("--file", Path.GetFileName(exe)), new FileInfo(exe).Length,
        Updater.Sha256Of(exe), DateTime.UtcNow.ToString("yyyy-MM-dd"), Arg("--notes", "").Split('|', StringSplitOptions.RemoveEmptyEntries));
    using var key = ECDsa.Create();
    key.ImportFromPem(File.ReadAllText(keyFile));
    envelope = UpdateManifest.Seal(JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)), key);
}

var app = WebApplication.CreateSlimBuilder().Build();
app.Urls.Add($"http://127.0.0.1:{port}");
app.MapPost("/mup/api/hello", () => Results.Json(new { state }));
app.MapPost("/mup/api/check", async (HttpRequest request) =>
{
    Directory.CreateDirectory(reports);
    using var body = await JsonDocument.ParseAsync(request.Body);
    string path = Path.Combine(reports, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
    await File.WriteAllTextAsync(path, JsonSerializer.Serialize(body.RootElement,
        new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    Console.WriteLine($"check report kept: {path}");
    return Results.Json(new { ok = true });
});
app.MapGet("/mup/manifest.json", () => envelope is null ? Results.NotFound() : Results.Bytes(envelope, "application/json"));
app.MapGet("/mup/{file}", (string file) =>
    exe is not null && file == Arg("--file", Path.GetFileName(exe)) ? Results.File(exe, "application/octet-stream") : Results.NotFound());
Console.WriteLine($"mup-server: http://127.0.0.1:{port}/mup/ (hello answers {state}; reports in {reports})");
app.Run();
