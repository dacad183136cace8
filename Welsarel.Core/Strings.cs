using System.Globalization;
using System.Text.Json;

namespace Welsarel.Core;

/// <summary>
/// 문자열 자원(strings/ko · en, strings/*.jsonc)을 실행 중에 읽는다 — TS strings.ts 대응.
/// </summary>
public sealed class Strings
{
    private readonly Dictionary<string, string> _map;

    private Strings(string name, Dictionary<string, string> map)
    {
        Name = name;
        _map = map;
    }

    public string Name { get; }

    public IReadOnlyCollection<string> Keys => _map.Keys;

    /// <summary>JSONC — 앞에 설명을 붙일 수 있고 값은 문장 하나(TS 쪽과 같은 꼴)</summary>
    public static Strings Parse(string name, string json)
    {
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        // Keys use the default ordinal, case-sensitive comparison, so "Save" and "save" are
        // different keys.
        var map = new Dictionary<string, string>();
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (prop.Name.StartsWith('_')) continue; // _설명
            // Non-string values such as numbers or nested objects are ignored, so Has reports them
            // as missing.
            if (prop.Value.ValueKind == JsonValueKind.String)
                map[prop.Name] = prop.Value.GetString()!;
        }
        return new Strings(name, map);
    }

    /// <summary>
    /// 화면 언어 — 한국어만 ko, 나머지는 en(Welsarel.py 의 locale 검사에 맞춘다).
    /// </summary>
    public static string LanguageFor(CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "ko" ? "ko" : "en";

    public bool Has(string key) => _map.ContainsKey(key);

    /// <summary>없는 키 — 화면에 [키]를 남긴다(조용히 다른 언어로 떨어지지 않는다)</summary>
    public string this[string key] => _map.TryGetValue(key, out var v) ? v : $"[{key}]";

    /// <summary>자리표시 — 현재 문화권으로 채운다</summary>
    public string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentCulture, this[key], args);
}
