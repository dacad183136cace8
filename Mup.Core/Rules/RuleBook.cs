using System.Text.Encodings.Web;
using System.Text.Json;
using Welsarel.Core;
using Welsarel.Files;

namespace Mup.Core.Rules;

/// <summary>
/// 규칙 파일(rules.json) — 폴더 규칙과 그 항목들, 그리고 옮기지 않을 것(exclude).
/// 규칙의 줄 번호는 1부터 센 항목의 자리다. 손질은 새 책을 돌려주고 이 책은 그대로 둔다.
/// </summary>
public sealed class RuleBook(IReadOnlyList<RuleEntry> entries, IReadOnlyList<string> exclude)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>The exclusions are read as one rule under this name; an item is judged alone under it too.</summary>
    private const string ExcludeFolder = "exclude";

    /// <summary>The line the edits use for the exclusions; rule lines start at 1.</summary>
    private const int ExcludeLine = 0;

    public IReadOnlyList<RuleEntry> Entries { get; } = entries;
    public IReadOnlyList<string> Exclude { get; } = exclude;

    /// <summary>Throws <see cref="JsonException"/> for text that is not a rule file.</summary>
    public static RuleBook FromJson(string json)
    {
        var form = JsonSerializer.Deserialize<Form>(json, Json) ?? throw new JsonException("빈 규칙 파일");
        return new RuleBook(
            (form.Rules ?? []).Select(r => new RuleEntry(r?.Folder ?? "", r?.Items ?? [])).ToList(),
            form.Exclude ?? []);
    }

    public override string ToString() => JsonSerializer.Serialize(new Form([.. Entries], [.. Exclude]), Json);

    public void Save(string path) => AtomicFile.WriteAllText(path, ToString());

    public RuleSet Read() => RuleParser.Read(Entries);

    public RuleSet ReadExclude() => RuleParser.Read([new RuleEntry(ExcludeFolder, Exclude)]);

    /// <summary>Whether a file name is one the exclusions keep where it is.</summary>
    public Func<string, bool> Excluder()
    {
        RuleSet set = ReadExclude();
        return name => set.Match(name) is not null;
    }

    public bool SameAs(RuleBook other) =>
        Entries.Count == other.Entries.Count
        && Entries.Zip(other.Entries).All(p => p.First.Folder == p.Second.Folder && p.First.Items.SequenceEqual(p.Second.Items))
        && Exclude.SequenceEqual(other.Exclude);

    public RuleBookEdit AddItem(int line, string item) => Put(line, null, false, item);

    public RuleBookEdit ReplaceItem(int line, string item, bool pattern, string value) => Put(line, item, pattern, value);

    public RuleBookEdit RemoveItem(int line, string item, bool pattern) => Remove(line, x => Shows(x, item, pattern));

    public RuleBookEdit AddExclude(string item) => Put(ExcludeLine, null, false, item);

    public RuleBookEdit ReplaceExclude(string item, bool pattern, string value) => Put(ExcludeLine, item, pattern, value);

    public RuleBookEdit RemoveExclude(string item, bool pattern) => Remove(ExcludeLine, x => Shows(x, item, pattern));

    /// <summary>Drops every exclusion that keeps the file <paramref name="name"/>.</summary>
    public RuleBookEdit RemoveExcludesFor(string name) =>
        Remove(ExcludeLine, x => RuleParser.Read([new RuleEntry(ExcludeFolder, [x])]).Match(name) is not null);

    /// <summary>A new, empty folder rule after line <paramref name="after"/>; 0 puts it first.</summary>
    public RuleBookEdit AddRule(string name, int after)
    {
        string folder = FileNames.Nfc(name).Trim();
        if (!FileNames.IsValidName(folder)) return Same(new RuleWarning(0, RuleWarningCode.BadFolderName, Item: folder));
        var list = Entries.ToList();
        list.Insert(Math.Clamp(after, 0, list.Count), new RuleEntry(folder, []));
        return Changed(new RuleBook(list, Exclude));
    }

    public RuleBookEdit RenameRule(int line, string name)
    {
        if (EntryAt(line) is not { } entry) return Same();
        string folder = FileNames.Nfc(name).Trim();
        if (!FileNames.IsValidName(folder)) return Same(new RuleWarning(line, RuleWarningCode.BadFolderName, Item: folder));
        return Changed(new RuleBook(With(line, entry with { Folder = folder }), Exclude));
    }

    public RuleBookEdit RemoveRule(int line) =>
        EntryAt(line) is null ? Same() : Changed(new RuleBook(Entries.Where((_, i) => i != line - 1).ToList(), Exclude));

    /// <summary>Moves the rule on <paramref name="line"/> before, or after, the rule on <paramref name="target"/>.</summary>
    public RuleBookEdit MoveRule(int line, int target, bool after)
    {
        if (EntryAt(line) is not { } entry || EntryAt(target) is null || line == target) return Same();
        var list = Entries.ToList();
        list.RemoveAt(line - 1);
        // Taking the rule out shifts the rules below it up by one.
        list.Insert(target - 1 - (target > line ? 1 : 0) + (after ? 1 : 0), entry);
        return Changed(new RuleBook(list, Exclude));
    }

    /// <summary>
    /// Adds <paramref name="value"/>, or puts it in the place of <paramref name="old"/>, in the spelling
    /// <see cref="RuleParser.Canonical"/> gives it. An item the parser refuses, or one an extension rule or
    /// this list already has, leaves the book as it is and comes back as the note.
    /// </summary>
    private RuleBookEdit Put(int line, string? old, bool pattern, string value)
    {
        if (ListAt(line) is not { } items) return Same();
        int at = old is null ? items.Count : items.FindIndex(x => Shows(x, old, pattern));
        if (at < 0) return Same();
        if (old is not null) items.RemoveAt(at);

        string item = RuleParser.Canonical(value);
        if (item.Length == 0) return Same(new RuleWarning(line, RuleWarningCode.EmptyItem, Item: value));
        RuleSet alone = RuleParser.Read([new RuleEntry(ExcludeFolder, [item])]);
        RuleWarning? note = alone.Warnings.FirstOrDefault() is { } w ? w with { Line = line } : null;
        if (Shown(alone) is not { } shown) return Same(note);

        // Another folder's rule may hold the same extension; a pattern clashes only within this list.
        RuleSet others = line == ExcludeLine ? RuleParser.Read([new RuleEntry(ExcludeFolder, items)]) : Rebuild(line, items).Read();
        Rule? owner = shown.Pattern
            ? others.Rules.FirstOrDefault(r => (line == ExcludeLine || r.Line == line) && r.Patterns.Any(p => FileNames.Comparer.Equals(p.Text, shown.Text)))
            : others.Rules.FirstOrDefault(r => r.Extensions.Contains(shown.Text, FileNames.Comparer));
        if (owner is not null)
            return Same(new RuleWarning(line, RuleWarningCode.Duplicate, Item: item, Other: line == ExcludeLine ? null : owner.Folder));

        items.Insert(at, item);
        RuleBook next = Rebuild(line, items);
        return next.SameAs(this) ? Same() : new RuleBookEdit(next, note, true);
    }

    private RuleBookEdit Remove(int line, Func<string, bool> which)
    {
        if (ListAt(line) is not { } items) return Same();
        return items.RemoveAll(x => which(x)) == 0 ? Same() : Changed(Rebuild(line, items));
    }

    /// <summary>What the screen shows for one item read alone: its extension, or its pattern's text.</summary>
    private static (string Text, bool Pattern)? Shown(RuleSet alone) =>
        alone.Rules is not [var rule] ? null
        : rule.Extensions is [var ext, ..] ? (ext, false)
        : rule.Patterns is [var p, ..] ? (p.Text, true)
        : null;

    private static bool Shows(string stored, string item, bool pattern) =>
        Shown(RuleParser.Read([new RuleEntry(ExcludeFolder, [stored])])) is { } s
        && s.Pattern == pattern && FileNames.Comparer.Equals(s.Text, item);

    private RuleEntry? EntryAt(int line) => line >= 1 && line <= Entries.Count ? Entries[line - 1] : null;

    private List<string>? ListAt(int line) => line == ExcludeLine ? Exclude.ToList() : EntryAt(line)?.Items.ToList();

    private RuleBook Rebuild(int line, List<string> items) =>
        line == ExcludeLine ? new RuleBook(Entries, items) : new RuleBook(With(line, EntryAt(line)! with { Items = items }), Exclude);

    private List<RuleEntry> With(int line, RuleEntry entry) => Entries.Select((e, i) => i == line - 1 ? entry : e).ToList();

    private RuleBookEdit Same(RuleWarning? note = null) => new(this, note, false);

    private RuleBookEdit Changed(RuleBook next) => next.SameAs(this) ? Same() : new RuleBookEdit(next, null, true);

    private sealed record Form(List<RuleEntry>? Rules, List<string>? Exclude);
}
