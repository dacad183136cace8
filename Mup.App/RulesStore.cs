/*
 * Loads and saves the user's rule book at MupIdentity.RulesPath, falling back to embedded
 * defaults. A missing file is filled with the defaults for the language. A file that cannot be
 * parsed is copied aside as .broken and then replaced. The returned Origin tells the caller which
 * of these happened.
 */
using System.IO;
using System.Text.Json;
using Mup.Core;
using Mup.Core.Rules;

namespace Mup.App;

internal static class RulesStore
{
	public static string Path => MupIdentity.RulesPath;

	public static (RuleBook, Origin) LoadOrCreate(string language)
	{
		if (!File.Exists(Path))
		{
			var fresh = Default(language);
			fresh.Save(Path);
			return (fresh, Origin.Default);
		}
		try
		{
			// Only parse errors are caught here; IO errors from reading propagate to the caller.
			return (RuleBook.FromJson(File.ReadAllText(Path)), Origin.Saved);
		}
		catch (Exception error) when (error is JsonException or NotSupportedException)
		{
			// Overwriting replaces any earlier .broken copy, so only the latest broken file is
			// kept.
			File.Copy(Path, Path + ".broken", true);
			var replaced = Default(language);
			replaced.Save(Path);
			return (replaced, Origin.Broken);
		}
	}

	/// <summary>
	/// Returns the book with the default exclusions only when they have not been offered and the
	/// book has none; entries are kept as they are, and null means no change.
	/// </summary>
	internal static RuleBook? WithExample(RuleBook book, bool offered, string language)
	{
		if (!offered && book.Exclude.Count <= 0)
			return new RuleBook(book.Entries, Default(language).Exclude);
		return null;
	}

	public static RuleBook Default(string language)
	{
		// A language without its own resource, such as "ja", falls back to rules.en.json.
		using var stream = typeof(RulesStore).Assembly.GetManifestResourceStream("rules." + language + ".json")
			?? typeof(RulesStore).Assembly.GetManifestResourceStream("rules.en.json")
			?? throw new InvalidOperationException("처음 규칙이 exe 에 없다");
		using var reader = new StreamReader(stream);
		return RuleBook.FromJson(reader.ReadToEnd());
	}

	public static void Save(RuleBook book) => book.Save(Path);

	public enum Origin
	{
		Saved,
		Default,
		Broken,
	}
}
