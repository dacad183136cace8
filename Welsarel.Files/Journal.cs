/*
 * Records file moves as a JSON Lines journal. JournalWriter creates or reopens one file per run
 * and appends each entry durably. JournalReader parses entries back, skipping blank and unparsable
 * lines, and lists, picks the latest or prunes journals by their time-stamped names. Both sides
 * share one set of serializer options, so names are camelCase and null fields are left out.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Welsarel.Files;

/// <summary>
/// Most fields are optional and set only for the operations that use them, and nulls are omitted
/// when written. Status reads a result record whose Code is Moved or MovedRenamed as Moved, and any
/// other code as NotMoved.
/// </summary>
public sealed record JournalEntry
{
    public const int Version = 1;

    public string Op { get; init; } = "";
    public int? V { get; init; }
    public DateTimeOffset? At { get; init; }
    public string? Source { get; init; }
    public string? Target { get; init; }
    public JsonNode? Meta { get; init; }
    public int? I { get; init; }
    public string? Src { get; init; }
    public string? Dir { get; init; }
    public string? Dst { get; init; }
    public long? Size { get; init; }
    public long? Mtime { get; init; }
    public string? Code { get; init; }
    public string? Folder { get; init; }

    /// <summary>What a <c>result</c> record says became of its file; null for every other record.</summary>
    [JsonIgnore]
    public JournalStatus? Status => Op != "result" ? null
        : Code is nameof(MoveCode.Moved) or nameof(MoveCode.MovedRenamed) ? JournalStatus.Moved : JournalStatus.NotMoved;
}

public enum JournalStatus { Moved, NotMoved }

public sealed record JournalMove(
    string Original, string Moved, string Folder, string? Restored)
{
    /// <summary>
    /// The file's current location: the restored path when there is one, otherwise the path it was
    /// moved to.
    /// </summary>
    public string Now => Restored ?? Moved;
}

/// <summary>Append one operation and force it out before it is reported.</summary>
public interface IJournalSink
{
    void Append(JournalEntry entry);
}

/// <summary>Writes one JSON line per entry, flushed to disk before <see cref="Append"/>
/// returns.</summary>
public sealed class JournalWriter : IJournalSink, IDisposable
{
    readonly FileStream _stream;

    JournalWriter(string path, FileStream stream)
    {
        Path = path;
        _stream = stream;
    }

    public string Path { get; }

    public static JournalWriter CreateNew(string journalFolder, DateTimeOffset now)
    {
        Directory.CreateDirectory(journalFolder);
        // Names go down to the second, so two journals started within one second collide, and the
        // loop adds -2, -3 and so on until a free name is found.
        string stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        for (int suffix = 1; ; suffix++)
        {
            string path = System.IO.Path.Combine(journalFolder,
                suffix == 1 ? $"{stamp}.jsonl" : $"{stamp}-{suffix}.jsonl");
            try
            {
                // CreateNew fails when the name is taken. That failure is swallowed only if the
                // file now exists, so any other IO error still propagates.
                return new JournalWriter(path, Open(path, FileMode.CreateNew));
            }
            catch (IOException) when (File.Exists(path)) { }
        }
    }

    public static JournalWriter OpenAppend(string path)
    {
        FileStream stream = Open(path, FileMode.Append);
        // A crash mid-write leaves a fragment with no newline.
        if (stream.Length > 0)
        {
            using var probe = new FileStream(
                path,
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            probe.Seek(-1, SeekOrigin.End);
            // If the last byte is not a newline, one is written first. The next entry then starts
            // on its own line, and the torn fragment stays a separate unparsable line that the
            // reader skips.
            if (probe.ReadByte() != '\n') stream.WriteByte((byte)'\n');
        }
        return new JournalWriter(path, stream);
    }

    public void Append(JournalEntry entry)
    {
        _stream.Write(JsonSerializer.SerializeToUtf8Bytes(entry, JournalJson.Options));
        _stream.WriteByte((byte)'\n');
        _stream.Flush(flushToDisk: true);
    }

    static FileStream Open(string path, FileMode mode) =>
        // Every line is on disk when its move is reported.
        new(path,
            mode, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);

    public void Dispose() => _stream.Dispose();
}

public static class JournalReader
{
    public static IReadOnlyList<JournalEntry> Read(string path)
    {
        var entries = new List<JournalEntry>();
        using var read = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var lines = new StreamReader(read, new UTF8Encoding(false));
        while (lines.ReadLine() is { } line)
        {
            if (line.Length == 0) continue;
            try
            {
                // A line holding JSON null deserializes to null and is skipped as well.
                if (JsonSerializer.Deserialize<JournalEntry>(line, JournalJson.Options) is { } e)
                    entries.Add(e);
            }
            catch (JsonException) { }  // a torn line from an interrupted write
        }
        return entries;
    }

    /// <summary>Journals in a folder, oldest first.</summary>
    public static IReadOnlyList<string> List(string journalFolder)
    {
        if (!Directory.Exists(journalFolder)) return [];
        return Directory.EnumerateFiles(journalFolder, "*.jsonl")
                        .OrderBy(SortKey)
                        .ToList();
    }

    public static string? Latest(string journalFolder) => List(journalFolder).LastOrDefault();

    // stamp-N sorts by the second, then the suffix. Plain ordering puts -10 before -2.
    static (string Stamp, int Suffix) SortKey(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        string[] parts = name.Split('-');
        // The stamp itself holds one hyphen, so a name like stamp-10 splits into three parts with
        // the key (stamp, 10), which sorts after (stamp, 2). A name with no suffix gets suffix 1
        // and so comes before its -2 sibling.
        return parts.Length == 3 && int.TryParse(parts[2], out int suffix)
            ? (parts[0] + "-" + parts[1], suffix)
            : (name, 1);
    }

    public static void Prune(string journalFolder, int keep = 30)
    {
        IReadOnlyList<string> all = List(journalFolder);
        // With keep at 30 and 35 journals, the five oldest are deleted. With 30 or fewer, Math.Max
        // makes the count zero and nothing is removed.
        foreach (string old in all.Take(Math.Max(0, all.Count - keep)))
            File.Delete(old);
    }
}

static class JournalJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
