/*
 * Keeps desktop icon positions as JSON snapshot files in one folder, each named from its save
 * time, with a "-n" suffix when two saves land in the same second. Save writes nothing when the
 * newest snapshot already has the same displays and icon places. Otherwise it writes the file
 * atomically and then prunes the folder down to the newest keep files. List, Load and Prune read
 * the folder through Files' oldest-first order, and LatestFor goes through List. Read turns a file
 * back into a snapshot and yields null instead of throwing when a file is malformed or
 * inaccessible.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsarel.Core;

/// <summary>
/// Backup/restore frames of the desktop icons. One extra file per arrangement (not per save), kept short by count.
/// Snapshots are looked up by display setup only.
/// </summary>
public static class IconSnapshots
{
    private const int FormatVersion = 1;
    private static readonly JsonSerializerOptions Options = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>Every snapshot in the folder, newest first; unreadable files are skipped, not fatal.</summary>
    public static IReadOnlyList<IconSnapshot> List(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var result = new List<IconSnapshot>();
        // Reversing the oldest-first order gives newest first, and a file that Read rejects is
        // simply left out.
        foreach (var path in Files(folder).Reverse()) if (Read(path) is { } snap) result.Add(snap);
        return result;
    }

    public static IconSnapshot? Load(string folder, string id)
    {
        // Ids are matched ignoring case; no match, or an unreadable file, gives null.
        var path = Files(folder).FirstOrDefault(p => string.Equals(Path.GetFileNameWithoutExtension(p), id, StringComparison.OrdinalIgnoreCase));
        return path is null ? null : Read(path);
    }

    public static IconSnapshot? LatestFor(string folder, IEnumerable<Box> displays)
    {
        var wanted = displays.ToList();
        // List is newest first, so the first match is the most recent snapshot for this display
        // set.
        return List(folder).FirstOrDefault(s => s.SameDisplays(wanted));
    }

    public static IconSnapshot? Save(
        string folder, string reason,
        IReadOnlyList<Box> displays, IReadOnlyDictionary<string, Pt> icons,
        DateTimeOffset now, int keep = 10)
    {
        // An empty icon map writes nothing and returns null.
        if (icons.Count == 0) return null;
        // Names are matched ignoring case; of two that differ only in case, the first is kept.
        icons = new Dictionary<string, Pt>(icons.DistinctBy(i => i.Key, StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);
        var latest = List(folder).FirstOrDefault();
        // Only the newest snapshot overall is compared, so going back to an arrangement saved
        // earlier still writes a new file.
        if (latest is not null && latest.SameDisplays(displays) && SamePlaces(latest.Icons, icons)) return null;

        Directory.CreateDirectory(folder);
        var baseName = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var id = baseName;
        // If baseName.json exists, the loop tries baseName-2, then baseName-3, until it finds an
        // unused name.
        for (var i = 2; File.Exists(Path.Combine(folder, id + ".json")); i++) id = baseName + "-" + i;

        var record = new Form(
            FormatVersion,
            now,
            reason,
            displays.Select(d => new[] { d.X, d.Y, d.Width, d.Height }).ToList(),
            icons.ToDictionary(i => i.Key, i => new[] { i.Value.X, i.Value.Y }));
        AtomicFile.WriteAllText(Path.Combine(folder, id + ".json"), JsonSerializer.Serialize(record, Options));
        // Prune runs after the write, so the new file counts toward keep.
        Prune(folder, keep);
        return new IconSnapshot(id, now, reason,
            displays.ToList(),
            icons);
    }

    public static void Prune(string folder, int keep)
    {
        if (!Directory.Exists(folder)) return;
        // Files is oldest first, so SkipLast spares the newest keep files; a keep of zero or less
        // deletes every file.
        foreach (var path in Files(folder).SkipLast(Math.Max(0, keep))) File.Delete(path);
    }

    /// <summary>
    /// Equal counts plus every key of a being found in b with an equal point means both hold the
    /// same places; b's comparer decides whether case matters.
    /// </summary>
    private static bool SamePlaces(IReadOnlyDictionary<string, Pt> a, IReadOnlyDictionary<string, Pt> b) =>
        a.Count == b.Count && a.All(x => b.TryGetValue(x.Key, out var p) && p == x.Value);

    /// <summary>Oldest first; same-second ids keep their "-n" order. The numeric suffix is checked on its own,
    /// or "-10" would sort before "-2".</summary>
    private static IEnumerable<string> Files(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        return Directory.EnumerateFiles(folder, "*.json").OrderBy(p =>
        {
            var parts = Path.GetFileNameWithoutExtension(p).Split('-');
            // Sort key example: "date-time-10" becomes ("date-time", 10), and a name with no
            // suffix gets 1, so it sorts before "-2".
            return (parts.Length >= 2 ? parts[0] + "-" + parts[1] : parts[0],
                parts.Length == 3 && int.TryParse(parts[2], out var n) ? n : 1);
        });
    }

    private static IconSnapshot? Read(string path)
    {
        try
        {
            var form = JsonSerializer.Deserialize<Form>(File.ReadAllText(path), Options);
            // Missing icons or displays arrays make the file unusable.
            if (form is null || form.Icons is null || form.Displays is null) return null;
            // Display entries without exactly four numbers and icon entries without exactly two
            // are dropped rather than failing the whole file.
            return new IconSnapshot(
                Path.GetFileNameWithoutExtension(path),
                form.At, form.Reason ?? "",
                form.Displays.Where(d => d is not null && d.Length == 4).Select(d => new Box(d[0], d[1], d[2], d[3])).ToList(),
                form.Icons.Where(i => i.Value is { Length: 2 }).DistinctBy(i => i.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(i => i.Key, i => new Pt(i.Value[0], i.Value[1]), StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// On-disk shape: each display is stored as [x, y, width, height] and each icon as [x, y].
    /// </summary>
    private sealed record Form(
        [property: JsonPropertyName("v")] int V,
        [property: JsonPropertyName("at")] DateTimeOffset At,
        [property: JsonPropertyName("reason")] string Reason,
        [property: JsonPropertyName("displays")] List<int[]> Displays,
        [property: JsonPropertyName("icons")] Dictionary<string, int[]> Icons);
}
