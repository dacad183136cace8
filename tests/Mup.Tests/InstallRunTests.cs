/*
 * Runs the built mup.exe as a separate process, the way a user would. InstallAsync first quits any
 * running copy and wipes its folders, shortcuts and registry entry. It then starts the build copy,
 * which installs itself and launches the installed one. The tests go on to check single-instance
 * behaviour, the --tray and --register switches, and --uninstall with its dialog answers. Every
 * test ends by asking any running copy to quit.
 */
using System.Diagnostics;
using Mup.App;
using Mup.Core;
using Welsarel.Update;
using Xunit;

namespace Mup.Tests;

/// <summary>mup.exe's own start paths, run as a user runs them: install, one instance, register, uninstall.</summary>
public class InstallRunTests
{
    /// <summary>
    /// The shortcut name comes from the English string table, so the expected shortcut file follows
    /// it.
    /// </summary>
    static InstallOptions Installed => new("mup", MupUi.Language("en")["shortcut.name"], "");

    static string DesktopShortcut => Path.Combine(Installed.Desktop, Installed.ShortcutName + ".lnk");

    /// <summary>
    /// Counts only the mup processes that are still alive.
    /// </summary>
    static int Running() => Process.GetProcessesByName("mup").Count(p => !p.HasExited);

    /// <summary>Starts mup.exe from the build folder, which installs it afresh and starts the installed copy.</summary>
    static async Task InstallAsync()
    {
        // A running copy is asked to quit before its folders are deleted, since a running exe's
        // file cannot be removed.
        SingleInstance.RequestQuit("mup", TimeSpan.FromSeconds(20));
        foreach (string folder in new[] { Installed.Folder, MupIdentity.Current.RoamingFolder, MupIdentity.Current.LocalFolder })
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Installer.RemoveShortcuts(Installed);
        AppRegistry.Unregister(Installed);
        // This first process installs the app, starts the installed copy and exits on its own, so
        // exactly one copy is left running.
        using var first = MupExe.Start("");
        Assert.True(first.WaitForExit(60_000));
        Assert.True(await Until.TrueAsync(() => Running() == 1 && AppRegistry.Read(Installed) is not null, 60));
    }

    [Fact]
    public async Task AStartFromElsewhereInstallsRegistersAndKeepsOneInstance()
    {
        try
        {
            await InstallAsync();
            // The installed exe must carry the same version as the build it came from.
            Assert.Equal(Installer.VersionOf(MupExe.Exe), Installer.VersionOf(Installed.ExePath));
            Assert.Equal(Installed.ExePath, ShellLink.TargetOf(DesktopShortcut), ignoreCase: true);
            // The uninstall command is the quoted install path followed by --uninstall.
            Assert.Equal($"\"{Installed.ExePath}\" --uninstall", AppRegistry.Read(Installed)!["UninstallString"]);

            // A second start, by hand or at logon, leaves the first one running alone.
            using (var again = MupExe.Start("")) Assert.True(again.WaitForExit(60_000));
            // Both the plain start and the --tray start must exit by themselves, leaving the first
            // copy as the only one running.
            using (var tray = Process.Start(Installed.ExePath, "--tray")) Assert.True(tray.WaitForExit(60_000));
            Assert.True(await Until.TrueAsync(() => Running() == 1, 30));

            // Dropping the entry by hand lets --register prove that it writes the entry again.
            AppRegistry.Unregister(Installed);
            using (var register = Process.Start(Installed.ExePath, "--register")) Assert.True(register.WaitForExit(60_000));
            Assert.NotNull(AppRegistry.Read(Installed));
        }
        finally
        {
            SingleInstance.RequestQuit("mup", TimeSpan.FromSeconds(20));
        }
        // After the quit request, no copy may stay running.
        Assert.True(await Until.TrueAsync(() => Running() == 0, 60));
    }

    [Fact]
    public async Task UninstallAsksThenRemovesTheProgramItsEntriesAndWithAllItsData()
    {
        try { await UninstallAsync(); }
        finally { SingleInstance.RequestQuit("mup", TimeSpan.FromSeconds(20)); }
    }

    static async Task UninstallAsync()
    {
        await InstallAsync();
        // The first uninstall is cancelled in its dialog and must leave the exe, the shortcut and
        // the running copy in place.
        using (var cancelled = Process.Start(Installed.ExePath, "--uninstall"))
        {
            Assert.True(await Dialogs.ClickAsync("mup", "Cancel"));
            Assert.True(cancelled.WaitForExit(60_000));
        }
        Assert.True(File.Exists(Installed.ExePath) && File.Exists(DesktopShortcut) && Running() == 1);

        using (var all = Process.Start(Installed.ExePath, "--uninstall"))
        {
            // The second uninstall picks the option that also removes all data.
            Assert.True(await Dialogs.ClickAsync("mup", MupUi.Language("en")["uninstall.all"]));
            Assert.True(all.WaitForExit(60_000));
        }
        // The running copy was asked to quit; the files go once the program has exited.
        Assert.Equal(0, Running());
        // The shortcut, the installed-apps entry and the startup entry are gone right away, while
        // the folders may take up to a minute to disappear.
        Assert.False(File.Exists(DesktopShortcut));
        Assert.Null(AppRegistry.Read(Installed));
        Assert.Null(StartupEntry.Read("mup"));
        Assert.True(await Until.TrueAsync(() => !Directory.Exists(Installed.Folder) && !Directory.Exists(MupIdentity.Current.RoamingFolder), 60));
    }
}
