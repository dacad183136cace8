/*
 * Unit tests for the install library, with every folder kept under a temporary directory and every
 * registry write kept under a throwaway key. Place is checked for its fresh, kept and replaced
 * outcomes and the shortcuts it makes. Shortcut renaming and removal are checked to touch only the
 * links that target the installed exe. ExeSwap is checked to swap, revert and clean up. The
 * installed-apps and startup registry entries are checked to be written, re-registered and
 * cleared.
 */
using Welsarel.Update;
using Xunit;

namespace Mup.Tests;

public class InstallTests
{
    /// <summary>
    /// The programs, start menu and desktop folders all sit under the temporary directory, so
    /// nothing touches the real profile.
    /// </summary>
    static InstallOptions Options(TempDir dir) =>
        new("mupt", "mup 시험", "test shortcut", dir["programs"], dir["start"], dir["desktop"]);

    /// <summary>
    /// The test host's own executable serves as a real exe whose version VersionOf can read.
    /// </summary>
    static string ThisExe => Environment.ProcessPath!;

    [Fact]
    public async Task PlaceInstallsFreshKeepsTheSameAndReplacesAnOlderCopy()
    {
        using var dir = new TempDir();
        var o = Options(dir);
        Version version = Installer.VersionOf(ThisExe)!;

        // The first placement is fresh, and it makes both a desktop and a start menu shortcut
        // named after the shortcut name.
        Assert.Equal(Placement.Fresh, Installer.Place(ThisExe, version, o));
        Assert.True(File.Exists(o.ExePath));
        string lnk = Path.Combine(o.Desktop, "mup 시험.lnk");
        Assert.Equal(o.ExePath, ShellLink.TargetOf(lnk), ignoreCase: true);
        Assert.Equal(o.ExePath, ShellLink.TargetOf(Path.Combine(o.StartMenu, "mup 시험.lnk")), ignoreCase: true);

        // Placing the same version again keeps the copy already there.
        Assert.Equal(Placement.Kept, Installer.Place(ThisExe, version, o));

        // A file with no version reads as older and is swapped out, kept beside it until cleaned up.
        File.WriteAllText(o.ExePath, "old");
        // A copy with no readable version counts as older. It is replaced, and its text survives
        // beside the new exe as mupt.old.exe.
        Assert.Equal(Placement.Replaced, Installer.Place(ThisExe, version, o));
        Assert.Equal(version, Installer.VersionOf(o.ExePath));
        Assert.Equal("old", File.ReadAllText(Path.Combine(o.Folder, "mupt.old.exe")));
        // The installed-copy check ignores the case of the path.
        Assert.True(Installer.IsInstalledCopy(o.ExePath.ToUpperInvariant(), o));
    }

    [Fact]
    public async Task ShortcutsAreRenamedAndRemovedOnlyWhenTheyPointHere()
    {
        using var dir = new TempDir();
        var o = Options(dir);
        Directory.CreateDirectory(o.Desktop);
        // One link targets the install path and the other points elsewhere with arguments; only
        // the first counts as this app's.
        ShellLink.Create(Path.Combine(o.Desktop, "옛 이름.lnk"), o.ExePath, "", "");
        ShellLink.Create(Path.Combine(o.Desktop, "다른 앱.lnk"), dir["elsewhere.exe"], "", "--x");

        // Of the two old names given, only the link that targets here is renamed to the current
        // shortcut name.
        Assert.Equal(1, Installer.RenameShortcuts(o, "옛 이름", "다른 앱"));
        Assert.True(File.Exists(Path.Combine(o.Desktop, "mup 시험.lnk")));
        // Removal likewise takes only the renamed link, so the other app's shortcut is the only
        // file left.
        Assert.Equal(1, Installer.RemoveShortcuts(o));
        Assert.Equal([Path.Combine(o.Desktop, "다른 앱.lnk")], Directory.GetFiles(o.Desktop));
    }

    [Fact]
    public async Task ExeSwapSwapsRevertsAndCleansUp()
    {
        using var dir = new TempDir();
        string installed = dir.File("app.exe", "v1");
        string next = dir.File("download/app.exe", "v2");

        // With move true the downloaded file is moved into place, so it no longer exists at its
        // source. The returned path holds the previous exe.
        string old = ExeSwap.Swap(installed, next, move: true);
        Assert.Equal(("v2", "v1"), (File.ReadAllText(installed), File.ReadAllText(old)));
        Assert.False(File.Exists(next));

        // Revert restores the previous exe and keeps the rejected one as app.failed.exe.
        ExeSwap.Revert(installed, old);
        Assert.Equal("v1", File.ReadAllText(installed));
        Assert.Equal("v2", File.ReadAllText(dir["app.failed.exe"]));
    }

    /// <summary>Wine 8's directory filter misses "app.*.exe", which Windows matches.</summary>
    public static bool FilterMatchesDottedNames
    {
        // Probes whether this platform's directory filter matches dotted names, which CleanOld
        // relies on.
        get
        {
            using var dir = new TempDir();
            dir.File("app.old.exe");
            return Directory.EnumerateFiles(dir.Path, "app.*.exe").Any();
        }
    }

    [Fact(SkipUnless = nameof(FilterMatchesDottedNames), Skip = "this platform's directory filter misses 'app.*.exe' (Wine 8), so CleanOld finds nothing to clean")]
    public async Task CleanOldTakesOnlyOldAndFailedExes()
    {
        using var dir = new TempDir();
        string installed = dir.File("app.exe");
        dir.File("app.failed.exe");
        dir.File("app.old3.exe");
        dir.File("app.helper.exe");
        // Only the failed and old-numbered copies are deleted; a helper exe with a dotted name
        // stays.
        Assert.Equal(2, ExeSwap.CleanOld(installed));
        Assert.Equal(["app.exe", "app.helper.exe"], Directory.GetFiles(dir.Path).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task ASwapThatCannotPlaceTheNewExeLeavesTheOldOne()
    {
        using var dir = new TempDir();
        string installed = dir.File("app.exe", "v1");
        // A missing new exe makes the swap throw, and the installed file keeps its content.
        Assert.ThrowsAny<IOException>(() => ExeSwap.Swap(installed, dir["missing.exe"], move: true));
        Assert.Equal("v1", File.ReadAllText(installed));
    }

    [Fact]
    public async Task TheInstalledAppsEntryAndTheStartupEntryAreWrittenAndCleared()
    {
        using var dir = new TempDir();
        var o = Options(dir);
        // A fresh random key per run under the current user's hive, deleted in finally whether or
        // not it still exists.
        string root = @"Software\mup-tests\" + Guid.NewGuid().ToString("N");
        try
        {
            AppRegistry.Register(o, new AppEntry("mup", "maker", "1.2.3", "https://example.test/"), root);
            var values = AppRegistry.Read(o, root)!;
            Assert.Equal("\"" + o.ExePath + "\" --uninstall", values["UninstallString"]);
            Assert.Equal("1.2.3", values["DisplayVersion"]);
            // Registering a newer version keeps the original install date.
            string date = (string)values["InstallDate"]!;
            AppRegistry.Register(o, new AppEntry("mup", "maker", "1.2.4"), root);
            Assert.Equal(date, AppRegistry.Read(o, root)!["InstallDate"]);
            AppRegistry.Unregister(o, root);
            Assert.Null(AppRegistry.Read(o, root));

            StartupEntry.Register("mupt", o.ExePath, "--tray", root);
            // The startup value is the quoted exe path followed by its arguments.
            Assert.Equal("\"" + o.ExePath + "\" --tray", StartupEntry.Read("mupt", root));
            // Registration is found even when the path is spelled in a different case.
            Assert.True(StartupEntry.IsRegistered("mupt", o.ExePath.ToUpperInvariant(), root));
            StartupEntry.Unregister("mupt", root);
            Assert.False(StartupEntry.IsRegistered("mupt", o.ExePath, root));
        }
        finally
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(root, false);
        }
    }
}
