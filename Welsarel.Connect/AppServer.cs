/*
 * Sends device-tagged JSON posts to an app's HTTP API and turns replies into simple results. For
 * builds a client with a five-second timeout and an app/version user agent. HelloAsync and
 * ReportCheckAsync both start from the shared Body fields and go through PostAsync, which turns a
 * non-success status or a caught network, timeout or JSON error into null, so callers get
 * Unreachable or false.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Welsarel.Connect;

public sealed class AppServer(HttpClient http, string version, DeviceInfo device)
{
    /// <summary>
    /// Property names are converted to snake case, but this policy leaves dictionary keys alone, so
    /// Body's keys are sent exactly as written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static AppServer For(string app, string version, DeviceInfo device, Uri? apiBase = null)
    {
        HttpClient http = new()
        {
            BaseAddress = apiBase ?? new Uri($"https://service.example/{app}/api/"),
            Timeout = TimeSpan.FromSeconds(5)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"{app}/{version}");
        return new(http, version, device);
    }

    public DeviceInfo Device => device;

    public async Task<ServerState> HelloAsync(CancellationToken ct = default)
    {
        JsonElement? response = await PostAsync("hello", Body(), ct);
        if (response is null)
            return ServerState.Unreachable;
        // Only a "state" value equal to "blocked" gives Blocked; a missing field or any other
        // string counts as Ok.
        return response.Value.TryGetProperty("state", out JsonElement state) && state.GetString() == "blocked"
            ? ServerState.Blocked
            : ServerState.Ok;
    }

    public async Task<bool> ReportCheckAsync(
        string location, IEnumerable<CheckStep> steps, CancellationToken ct = default)
    {
        Dictionary<string, object?> body = Body();
        body["location"] = location;
        body["steps"] = steps.Select(s => new { step = s.Name, ok = s.Ok, detail = s.Detail }).ToList();
        // Success means a 2xx reply whose body parses as JSON; what the reply contains is not
        // read.
        return await PostAsync("check", body, ct) is not null;
    }

    private Dictionary<string, object?> Body() => new()
    {
        ["device"] = device.Id,
        ["version"] = version,
        ["pc_name"] = device.PcName,
        ["os"] = device.Os
    };

    private async Task<JsonElement?> PostAsync(
        string path, Dictionary<string, object?> body, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await http.PostAsJsonAsync(path, body, Json, ct);
            if (!response.IsSuccessStatusCode)
                return null;
            return await response.Content.ReadFromJsonAsync<JsonElement>(Json, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    public static string LocationKind(string? exePath)
    {
        if (string.IsNullOrEmpty(exePath))
            return "기타";
        string dir = Path.GetDirectoryName(exePath) ?? "";
        // Prefix match on the directory: if LocalAppData is "C:\Users\a\AppData\Local", then
        // "...\Local\Programs\Tool\app.exe" gives "Programs". The length check stops an empty
        // folder path from matching every directory.
        bool Under(string folder) =>
            folder.Length > 0 && dir.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        if (Under(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs")))
            return "Programs";
        if (Under(Path.Combine(profile, "Downloads")))
            return "Downloads";
        if (Under(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)))
            return "Desktop";
        return "기타";
    }
}
