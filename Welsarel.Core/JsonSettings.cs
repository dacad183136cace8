using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsarel.Core;

/// <summary>Human-editable settings files: indented, camelCase, enums as strings.</summary>
public static class JsonSettings
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Fresh defaults when the file is missing or unreadable; <c>Repaired</c> is set when an existing file could not be read.</summary>
    public static (T Value, bool Repaired) Load<T>(string path) where T : new()
    {
        // A missing file is normal on first run, so Repaired stays false.
        if (!File.Exists(path)) return (new T(), false);
        try
        {
            // Files saved in CP949 by other editors still load; Save always writes through
            // AtomicFile.
            var value = JsonSerializer.Deserialize<T>(TextFile.ReadUtf8OrCp949(path), Options);
            return (value ?? new T(), false);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException or UnauthorizedAccessException)
        {
            // Repaired tells the caller the file existed but was replaced by defaults in memory;
            // the file itself is not touched here.
            return (new T(), true);
        }
    }

    public static void Save<T>(string path, T value) =>
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(value, Options));
}
