/*
 * Reads a menu ledger in JSONC into named groups of item trees, then checks it against the
 * registered command ids and the language string tables. Parse hands each top-level array to
 * ReadItems, which recurses into children. Field-level problems are collected as messages, though
 * malformed JSON still throws from JsonDocument.Parse. Check starts from those messages and adds
 * rule breaks found within each group and across groups, then lists commands that are absent from
 * the ledger. An empty result means the ledger passes.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Welsarel.Core;

/// <summary>
/// 메뉴 대장 — menu-ledger.jsonc. C# 이식(menu-ledger.ts) + 대조 검사(ledger-check.js).
/// 깨진 대장(틀린 id·겹친 단축키·등록되지 않은 명령·묶음마다 다른 label)이
/// 통과되면 안 된다.
/// </summary>
public sealed class MenuLedger
{
    private MenuLedger(IReadOnlyDictionary<string, IReadOnlyList<MenuItemDef>> groups, IReadOnlyList<string> problems)
    {
        Groups = groups;
        ParseProblems = problems;
    }

    public IReadOnlyDictionary<string, IReadOnlyList<MenuItemDef>> Groups { get; }
    public IReadOnlyList<string> ParseProblems { get; }

    // ---- 읽기(menu-ledger.ts 이식) ----
    // 머리말에 정해진 칸만 받는다 — 모르는 칸은 틀림(뜻밖의 동작을 숨기지 않는다)

    /// <summary>머리말에 정해진 칸들 — 이름이 다른 칸은 틀림</summary>
    public static readonly IReadOnlySet<string> Fields = new HashSet<string>
    {
        "id", "label", "keys", "divider", "hidden", "disabled", "build", "children", "icon",
    };

    public static MenuLedger Parse(string json)
    {
        var problems = new List<string>();
        var groups = new Dictionary<string, IReadOnlyList<MenuItemDef>>();
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip, // 주석은 데이터가 아니다
            AllowTrailingCommas = true,
        });
        foreach (var group in doc.RootElement.EnumerateObject())
        {
            // Keys starting with an underscore are notes, so such a group never appears in Groups
            // or in any check.
            if (group.Name.StartsWith('_')) continue; // _설명
            if (group.Value.ValueKind != JsonValueKind.Array)
            {
                problems.Add($"{group.Name}: 묶음은 목록이어야 한다");
                continue;
            }
            // The indexer means a later group with the same name replaces an earlier one instead
            // of raising an error.
            groups[group.Name] = ReadItems(group.Name, group.Value, problems);
        }
        return new MenuLedger(groups, problems);
    }

    private static List<MenuItemDef> ReadItems(string where, JsonElement array, List<string> problems)
    {
        var items = new List<MenuItemDef>();
        foreach (var e in array.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"{where}: 항목은 객체여야 한다");
                continue;
            }
            foreach (var prop in e.EnumerateObject())
            {
                if (prop.Name.StartsWith('_')) continue; // _설명
                // An unknown field is only reported; the item is still read, and the field's value
                // is ignored.
                if (!Fields.Contains(prop.Name))
                    problems.Add($"{where}: 모르는 칸 '{prop.Name}'(머리말에 없는 칸은 쓰지 않는다)");
            }
            // A missing or non-string value becomes null, so a numeric id later fails Check's id
            // test. For a flag, only a literal true counts, and "true" or 1 reads as false without
            // a message.
            string? str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            bool flag(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
            var id = str("id");
            // The nested path uses the parent's id, so messages read like "file › recent: …". A
            // children value that is not an array is taken as no children, without a message.
            var children = e.TryGetProperty("children", out var cv) && cv.ValueKind == JsonValueKind.Array
                ? ReadItems($"{where} › {id}", cv, problems)
                : new List<MenuItemDef>();
            items.Add(new MenuItemDef(id, str("label"), str("keys"), flag("divider"), flag("hidden"), flag("disabled"),
                                      str("build"), children, str("icon")));
        }
        return items;
    }

    // ---- 대조(ledger-check.js 이식) ----

    private static readonly Regex IdShape = new(@"^[a-z][a-z0-9-]*$");
    /// <summary>
    /// Names are case-sensitive, so "Ctrl+Shift+F12" passes, while "ctrl+s" and "Ctrl+F13" fail.
    /// Modifiers are not checked for order or repeats, so "Ctrl+Ctrl+A" passes.
    /// </summary>
    private static readonly Regex KeysShape = new(@"^((Ctrl|Alt|Shift)\+)*([A-Z0-9]|F([1-9]|1[0-2])|Enter|Esc|Delete|Comma)$");

    /// <summary>모든 메뉴(묶음 · 컨테이너 · 겹침 항목)</summary>
    public IEnumerable<(string Group, MenuItemDef Item)> All() =>
        Groups.SelectMany(g => Flatten(g.Value).Select(i => (g.Key, i)));

    /// <summary>
    /// Depth-first pre-order: each parent comes before its own children, at any depth.
    /// </summary>
    private static IEnumerable<MenuItemDef> Flatten(IEnumerable<MenuItemDef> items) =>
        items.SelectMany(i => new[] { i }.Concat(Flatten(i.Children)));

    /// <summary>실행 파일이 들어 있는 자료와 대조. 빈 목록이 통과(ledger-check.js main 이식)</summary>
    public IReadOnlyList<string> Check(IReadOnlyCollection<string> commandIds, IReadOnlyList<Strings> languages)
    {
        // The list is copied, so repeated Check calls do not grow ParseProblems.
        var problems = new List<string>(ParseProblems);
        // These two maps span every group, so the same id is compared across groups.
        var labelById = new Dictionary<string, string>();
        var keysById = new Dictionary<string, string>();
        foreach (var (group, items) in Groups)
        {
            // Ids must be unique within a group, nested items included, but may repeat across
            // groups.
            var ids = new HashSet<string>();
            foreach (var item in Flatten(items))
            {
                if (item.Divider)
                {
                    if (item.Id != null || item.Label != null)
                        problems.Add($"{group}: 구분선에는 id · label 을 쓰지 않는다");
                    // A divider skips every later test, including the command registration check.
                    continue;
                }
                if (item.Id == null || !IdShape.IsMatch(item.Id))
                {
                    problems.Add($"{group}: id '{item.Id}' — 소문자 · 숫자 · - 로");
                    // A bad or missing id ends the checks for that item, so one fault gives one
                    // message.
                    continue;
                }
                if (!ids.Add(item.Id)) problems.Add($"{group}: id '{item.Id}' 가 한 묶음 안에서 겹친다");
                if (string.IsNullOrEmpty(item.Label))
                {
                    problems.Add($"{group} › {item.Id}: label 이 없다");
                }
                else
                {
                    foreach (var lang in languages.Where(l => !l.Has(item.Label)))
                        problems.Add($"{group} › {item.Id}: label 키 '{item.Label}' 가 {lang.Name} 에 없다");
                }
                // For example, if "open" is labelled "menu.open" in one group and "menu.load" in
                // the next, the second encounter reports the mismatch.
                if (labelById.TryGetValue(item.Id, out var seen) && seen != item.Label)
                    problems.Add($"id '{item.Id}' 가 묶음마다 label 이 다르다({seen} · {item.Label}) — 같은 id 는 같은 명령");
                labelById[item.Id] = item.Label!;
                if (item.Build is not (null or "dev"))
                    problems.Add($"{group} › {item.Id}: build 는 dev 만");
                // 아이콘 — 이름의 꼴만 본다
                if (item.Icon != null && !IdShape.IsMatch(item.Icon))
                    problems.Add($"{group} › {item.Id}: icon '{item.Icon}' — 아이콘 이름(Lucide 이름 그대로, 소문자 · 숫자 · -)");
                if (item.Keys != null)
                {
                    if (!KeysShape.IsMatch(item.Keys))
                        problems.Add($"{group} › {item.Id}: 단축키 '{item.Keys}' 꼴이 틀렸다(예 Ctrl+Enter)");
                    // A linear scan over earlier items, skipping the same id, lets one command
                    // keep its shortcut in several groups. Two different ids sharing "Ctrl+S" are
                    // reported.
                    var dup = keysById.FirstOrDefault(k => k.Value == item.Keys && k.Key != item.Id).Key;
                    if (dup != null) problems.Add($"단축키 {item.Keys} 를 '{dup}' 와 '{item.Id}' 가 같이 쓴다");
                    keysById[item.Id] = item.Keys;
                }
                // Items whose IsContainer is true need no registered command.
                if (!item.IsContainer && !commandIds.Contains(item.Id))
                    problems.Add($"{group} › {item.Id}: 등록된 명령이 없다");
            }
        }
        // 코드에 있는 명령이 대장에 빠져 있으면 틀림 — 대장에 없는 메뉴를 코드에 만들지 않는다
        var inLedger = All().Where(x => !x.Item.Divider && !x.Item.IsContainer && x.Item.Id != null)
            .Select(x => x.Item.Id!).ToHashSet();
        // This is the reverse direction: a registered id that only dividers, containers or no item
        // carry is reported.
        foreach (var id in commandIds.Where(id => !inLedger.Contains(id)))
            problems.Add($"명령 '{id}' 가 대장에 없다(대장에 없는 메뉴를 코드에 만들지 않는다)");
        return problems;
    }
}
