/*
 * Holds UI constants, the current language strings and the command table. Strings, menus and rules
 * come from embedded JSON resources. Program calls Use right after loading settings, which
 * replaces Current. Register binds each command id to an action on IMupActions, and most commands
 * also get a predicate that says whether they are enabled. Links turns one menu group into
 * anonymous objects carrying id, label, icon, keys and hidden, with dividers kept as separate
 * entries.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Welsarel.Core;

namespace Mup.App;

public static class MupUi
{
    public const string SiteUrl = "https://examplesoft.example/mup/";

    public const string Maker = "examplesoft";

    public const string Contact = "help@examplesoft.example";

    /// <summary>
    /// The starting value follows the UI culture until Use replaces it.
    /// </summary>
    public static Strings Current { get; private set; } = Language(Strings.LanguageFor(CultureInfo.CurrentUICulture));

    /// <summary>
    /// Commands added without a third argument get no enabled predicate. Both "place-add" and
    /// "places" call OpenPlaces.
    /// </summary>
    public static Commands Register(IMupActions a) => new Commands()
        .Add("sort",
            () => a.SortAsync(),
            () => a.CanSort)
        .Add("undo",
            () => a.UndoAsync(),
            () => a.CanUndo)
        .Add("home", () => a.OpenHome())
        .Add("places", () => a.OpenPlaces(), () => a.CanOpenPage)
        .Add("monitors", () => a.OpenMonitors(), () => a.CanOpenPage)
        .Add("history", () => a.OpenHistory(), () => a.CanOpenPage)
        .Add("rules-undo", () => a.RulesUndo(), () => a.CanRulesUndo)
        .Add("rules-redo", () => a.RulesRedo(), () => a.CanRulesRedo)
        .Add("rules-reset", () => a.ResetRules(), () => a.CanRulesReset)
        .Add("item-edit", () => a.EditSelectedItem(), () => a.CanEditRules)
        .Add("item-remove", () => a.RemoveSelectedItem(), () => a.CanEditRules)
        .Add("folder-edit", () => a.EditSelectedFolder(), () => a.CanEditRules)
        .Add("folder-remove", () => a.RemoveSelectedFolder(), () => a.CanEditRules)
        .Add("folder-add", () => a.AddFolderRow(), () => a.CanEditRules)
        .Add("pin-toggle", () => a.TogglePinned())
        .Add("preview", () => a.OpenPreview(), () => a.CanSort)
        .Add("file-exclude", () => a.ExcludeSelectedFile(), () => a.CanEditRules)
        .Add("file-unlock", () => a.UnlockSelectedFile(), () => a.CanEditRules)
        .Add("file-open", () => a.OpenSelectedFile())
        .Add("place-auto", () => a.ToggleSelectedPlaceAuto())
        .Add("place-shortcuts", () => a.ToggleShortcuts())
        .Add("place-move", () => a.MoveSelectedPlace())
        .Add("place-remove", () => a.RemoveSelectedPlace())
        .Add("settings", () => a.OpenSettings(), () => a.CanOpenPage)
        .Add("place-add", () => a.OpenPlaces(), () => a.CanOpenPage)
        .Add("exit", () => a.Exit())
        .Add("show", () => a.ShowWindow())
        .Add("quit", () => a.Quit())
        .Add("update", () => a.UpdateAsync(), () => a.CanUpdate)
        .Add("update-check", () => a.CheckUpdatesNowAsync(), () => a.CanCheckUpdates)
        .Add("site", () => { _ = Process.Start(new ProcessStartInfo(SiteUrl) { UseShellExecute = true }); })
        .Add("contact", () => { _ = Process.Start(new ProcessStartInfo("mailto:" + Contact + "?subject=mup") { UseShellExecute = true }); });

    /// <summary>divider 는 Id 가 없는데도 남겨 묶음 사이를 갈라야 한다.</summary>
    public static object[] Links(MenuLedger ledger, string group, Strings strings, bool dev) => ledger.Groups.TryGetValue(group, out var items)
        ? [.. items.Where(i => !i.IsContainer && (i.Divider || i.Id is not null) && (i.Build is null || dev))
                .Select(i => i.Divider ? (object)new { divider = true } : new { id = i.Id, label = strings[i.Label], icon = i.Icon, keys = i.Keys, hidden = i.Hidden })]
        : [];

    /// <summary>
    /// The resource is parsed again on every call.
    /// </summary>
    public static MenuLedger Ledger() => MenuLedger.Parse(Resource("menu.json"));

    /// <summary>
    /// For example, "ko" reads "lang.ko.json"; a missing resource throws from Resource.
    /// </summary>
    public static Strings Language(string name) => Strings.Parse(name, Resource("lang." + name + ".json"));

    /// <summary>
    /// Only "ko" and "en" are taken as given; any other value, empty included, falls back to the UI
    /// culture.
    /// </summary>
    public static void Use(string setting) => Current = Language(setting is "ko" or "en"
        ? setting
        : Strings.LanguageFor(CultureInfo.CurrentUICulture));

    private static string Resource(string name)
    {
        // A missing resource throws with its name in the message instead of returning a null
        // stream.
        using var stream = typeof(MupUi).Assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException(name + " 가 exe 에 없다");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
