using Welsarel.Files;

namespace Mup.Core.Rules;

/// Reads the rule file. Each line names a folder, then `@`, then the items that
/// go into that folder, separated by `;` or `,`. Blank lines and lines that
/// start with `#` are skipped, and what cannot be read is reported as a
/// warning instead of a rule.
///
/// Folder names that differ only in case are one folder, spelled the way the
/// first line spelled it, and an extension belongs to the first folder that
/// names it.
public static class RuleParser
{
	/// The file, as its text stands.
	public static RuleSet Parse(string text)
	{
		// A byte order mark is what a writer says the file is written in: under
		// it, the first name would read as though that name began with one.
		if (text.StartsWith('\uFEFF'))
			text = text[1..];
		// "\r\n" is listed first so a Windows line ending counts as one break, not two, and
		// warning line numbers match the lines as an editor shows them.
		var lines = text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
		var rules = new List<Rule>();
		var warnings = new List<RuleWarning>();
		var owner = new Dictionary<string, string>(FileNames.Comparer);
		var spelling = new Dictionary<string, string>(FileNames.Comparer);
		for (var i = 0; i < lines.Length; i++)
		{
			// Warnings and rules carry one-based line numbers, and blank or comment lines still
			// use up a number.
			var n = i + 1;
			// Normalizing to NFC makes a composed and a decomposed spelling of the same name
			// compare as one folder or item.
			var line = FileNames.Nfc(lines[i]).Trim();
			if (line.Length == 0 || line.StartsWith('#'))
				continue;
			// Only the first `@` separates the folder from the items, so any later `@` becomes
			// part of an item.
			var at = line.IndexOf('@');
			if (at < 0)
			{
				warnings.Add(new(n, RuleWarningCode.NoAt));
				continue;
			}

			// Either separator may be used, and empty pieces are dropped, so "pdf;;doc," yields
			// two items.
			var items = line[(at + 1)..].Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
			ReadRule(n, line[..at], items, rules, warnings, owner, spelling);
		}

		return new(rules, warnings);
	}

	/// The same rules when they are not in a file: one entry per rule, numbered
	/// from one, with empty items left out.
	public static RuleSet Read(IReadOnlyList<RuleEntry> entries)
	{
		var rules = new List<Rule>();
		var warnings = new List<RuleWarning>();
		var owner = new Dictionary<string, string>(FileNames.Comparer);
		var spelling = new Dictionary<string, string>(FileNames.Comparer);
		for (var i = 0; i < entries.Count; i++)
		{
			var items = entries[i].Items
				.Select(x => FileNames.Nfc(x ?? "").Trim())
				.Where(x => x.Length > 0)
				.ToArray();
			ReadRule(i + 1, FileNames.Nfc(entries[i].Folder ?? ""), items, rules, warnings, owner, spelling);
		}

		return new(rules, warnings);
	}

	/// One rule's folder and the lines that were under it.
	private static void ReadRule(int n, string folder, string[] items, List<Rule> rules, List<RuleWarning> warnings, Dictionary<string, string> owner, Dictionary<string, string> spelling)
	{
		folder = folder.Trim();
		if (!FileNames.IsValidName(folder))
		{
			warnings.Add(new(n, RuleWarningCode.BadFolderName, Item: folder));
			return;
		}

		// The first spelling wins: with "Docs" and then "docs", both rules use "Docs".
		if (!spelling.TryAdd(folder, folder))
			folder = spelling[folder];
		var exts = new List<string>();
		var patterns = new List<Wildcard>();
		foreach (var item in items)
			ReadItem(n, folder, item, exts, patterns, owner, warnings);
		// A rule is kept even when none of its items survived, so its folder is still listed.
		rules.Add(new(n, folder, exts, patterns));
	}

	/// An item in the spelling `clean` keeps: an extension alone, or `*.ext`
	/// and `.ext` with any stars after it, comes back as the extension in lower
	/// case. Anything else, a wildcard pattern or text that cannot stand in a
	/// file name, comes back trimmed and otherwise as it was.
	public static string Canonical(string item)
	{
		item = FileNames.Nfc(item).Trim();
		var dot = item.LastIndexOf('.');
		if (dot < 0)
			return !Wildcard.HasWildcard(item) && !BadText(item) ? item.ToLowerInvariant() : item;
		var name = item[..dot];
		var ext = item[(dot + 1)..].TrimEnd('*');
		// "*.PDF**" and ".pdf" both become "pdf", while "report*.pdf" has a name before the dot
		// and stays as written.
		return name is "" or "*" && ext.Length > 0 && !Wildcard.HasWildcard(ext) && !BadText(ext)
			? ext.ToLowerInvariant()
			: item;
	}

	/// An item: an extension alone, a wildcard standing for the rest of a name,
	/// or a name with a wildcard in its extension.
	private static void ReadItem(int n, string folder, string item, List<string> exts, List<Wildcard> patterns, Dictionary<string, string> owner, List<RuleWarning> warnings)
	{
		// The last dot splits the item, so in "a.b.txt" the name is "a.b" and the extension is
		// "txt".
		var dot = item.LastIndexOf('.');
		if (dot < 0)
		{
			if (Wildcard.HasWildcard(item))
				warnings.Add(new(n, RuleWarningCode.PatternWithoutDot, Item: item));
			else
				AddExtension(n, folder, item, item, exts, owner, warnings);

			return;
		}

		var name = item[..dot];
		var ext = item[(dot + 1)..];
		var trailing = ext.EndsWith('*');
		if (trailing)
			ext = ext.TrimEnd('*');
		if (ext.Length == 0)
		{
			// `file.` and `file.*` say the same thing the name alone says.
			warnings.Add(new(n, trailing ? RuleWarningCode.TrailingStar : RuleWarningCode.EmptyItem, Item: item));
			return;
		}

		if (Wildcard.HasWildcard(ext))
		{
			// A wildcard inside the extension cannot be written as an
			// extension, so the item is left out.
			warnings.Add(new(n, RuleWarningCode.WildcardExtension, Item: item));
			return;
		}

		// "*.txt" and ".txt" name only an extension, so they are stored as one rather than as a
		// pattern.
		if (name is "" or "*")
		{
			if (trailing && !BadText(ext))
				warnings.Add(new(n, RuleWarningCode.TrailingStar, Item: item));

			AddExtension(n, folder, ext, item, exts, owner, warnings);
			return;
		}

		var pattern = $"{name}.{ext}";
		if (pattern.IndexOfAny(InvalidInName) >= 0)
		{
			warnings.Add(new(n, RuleWarningCode.BadItem, Item: item));
			return;
		}

		if (trailing)
			// The stars after the extension are dropped from the pattern.
			warnings.Add(new(n, RuleWarningCode.TrailingStar, Item: item));

		CheckExtension(n, ext, item, warnings);
		// The same pattern written twice in one rule is kept once.
		if (!patterns.Any(p => FileNames.Comparer.Equals(p.Text, pattern)))
			patterns.Add(new(pattern));
	}

	private static void AddExtension(int n, string folder, string ext, string item, List<string> exts, Dictionary<string, string> owner, List<RuleWarning> warnings)
	{
		if (BadText(ext))
		{
			warnings.Add(new(n, RuleWarningCode.BadItem, Item: item));
			return;
		}

		// Repeating an extension within one rule is dropped without a warning.
		if (exts.Contains(ext, FileNames.Comparer))
			return;

		// The owner map spans every rule, which is how an earlier line keeps an extension that a
		// later line also names.
		if (owner.TryGetValue(ext, out var first))
		{
			// The same folder, two spellings: one folder. A different folder is
			// only warned of, and the first line's folder keeps the extension.
			if (!FileNames.Comparer.Equals(first, folder))
				warnings.Add(new(n, RuleWarningCode.Duplicate, Item: item, Other: first));

			return;
		}

		CheckExtension(n, ext, item, warnings);
		// The extension is stored in lower case, but the owner map keeps it as written and relies
		// on FileNames.Comparer for lookups.
		exts.Add(ext.ToLowerInvariant());
		owner[ext] = folder;
	}

	private static void CheckExtension(int n, string ext, string item, List<RuleWarning> warnings)
	{
		// An extension that looks like a misspelling of a known one is taken
		// as written, and the warning names what it may have meant.
		var candidates = KnownExtensions.Candidates(ext);
		if (candidates.Count > 0)
			warnings.Add(new(n, RuleWarningCode.Typo, Item: item, Candidates: candidates));

		// Shortcuts and programs are taken as well, but warned of.
		if (Caution.Contains(ext))
			warnings.Add(new(n, RuleWarningCode.CautionExtension, Item: item));
	}

	/// <summary>
	/// Whitespace counts as bad here as well, so "p df" is rejected rather than read as an
	/// extension.
	/// </summary>
	private static bool BadText(string ext) => ext.IndexOfAny(InvalidInName) >= 0 || ext.Any(char.IsWhiteSpace);

	private static readonly HashSet<string> Caution = new(StringComparer.OrdinalIgnoreCase) { "lnk", "url", "exe" };

	/// Characters that cannot stand in a file name, so an item that has one
	/// cannot name a file. Wildcards are not among them here: they are what a
	/// pattern is made of.
	private static readonly char[] InvalidInName = Path.GetInvalidFileNameChars().Where(c => c is not ('*' or '?')).ToArray();
}

/// One rule: the items that are put into the folder named after it, and the
/// line it was read from.
///
/// The extensions have no dot and are kept in lower case. The patterns are the
/// items that are not an extension, and a file's name is matched against them.
public sealed record Rule(
	int Line,
	string Folder,
	IReadOnlyList<string> Extensions,
	IReadOnlyList<Wildcard> Patterns);

/// What was wrong in one line, the item it was about, the extensions it may
/// have meant, and the folder that already has the item.
public sealed record RuleWarning(
	int Line,
	RuleWarningCode Code,
	string? Item = null,
	IReadOnlyList<string> Candidates = null!,
	string? Other = null)
{
	/// The one candidate, when there is exactly one.
	public string? Fix => Candidates is [var one] ? one : null;
}

/// The parsed rule file, as handed to the grouping and to `clean`. Folder
/// names keep their first spelling, so two lines that differ only in case name
/// one folder.
public sealed class RuleSet(IReadOnlyList<Rule> rules, IReadOnlyList<RuleWarning> warnings)
{
	/// The rules, in the order their lines were written.
	public IReadOnlyList<Rule> Rules { get; } = rules;
	/// Every line that said something, whether or not it left one out.
	public IReadOnlyList<RuleWarning> Warnings { get; } = warnings;

	/// The folders there will be, in the order their rules were written.
	public IReadOnlyList<string> FolderNames =>
		Rules.Select(r => r.Folder).Distinct(FileNames.Comparer).ToList();

	/// The rule a file goes with: the first rule with a pattern that matches
	/// the name, or else the first rule that has the name's extension. A name
	/// without an extension matches no extension.
	///
	/// Rules whose line is in `disabledLines` are left out of the matching.
	public Rule? Match(string fileName, IReadOnlySet<int>? disabledLines = null)
	{
		var name = FileNames.Nfc(fileName);
		// A null set disables nothing.
		var rules = Rules.Where(r => disabledLines?.Contains(r.Line) != true).ToList();
		// All patterns are tried before any extension, so a pattern in a later rule wins over an
		// extension in an earlier rule.
		foreach (var rule in rules)
			if (rule.Patterns.Any(p => p.IsMatch(name)))
				return rule;

		var ext = FileNames.Extension(name);
		// With no extension, only a pattern can match the name.
		if (ext.Length == 0)
			return null;
		return rules.FirstOrDefault(r => r.Extensions.Contains(ext, FileNames.Comparer));
	}
}
