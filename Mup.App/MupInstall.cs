/*
 * Keeps one copy of the app at its install location and manages everything tied to that copy: the
 * uninstall entry, the startup entry, old shortcut names, uninstalling and the updater. Settle
 * runs before Program claims the single instance. When the app is started from some other folder,
 * Settle places it at the install location and relaunches it there. Once the app runs from the
 * installed copy, Program renames old shortcuts, registers the app and applies the startup
 * setting. Most registry and shortcut calls catch IO, access, security or COM errors, so those
 * failures do not stop the app.
 */
using Mup.Core;
using Mup.Core.Rules;
using System.Diagnostics;
using Welsarel.Connect;
using Welsarel.Core;
using Welsarel.Update;

namespace Mup.App;

internal static class MupInstall
{
	/// <summary>PC 에 한 갈래만 있다.</summary>
	public const string InstanceName = "mup";
	/// <summary>
	/// Program asks an instance under this name to quit right after claiming its own, so the two do
	/// not run side by side.
	/// </summary>
	public const string OtherInstanceName = "mup-dev";

	/// <summary>
	/// At startup, installed copies pass these names to Installer.RenameShortcuts.
	/// </summary>
	private static readonly string[] OldShortcutNames = ["바탕화면 정리"];

	/// <summary>시작프로그램이 남기는 인자.</summary>
	public const string TrayArgument = "--tray";

	/// <summary>
	/// When this argument is given, Program only registers the app and exits.
	/// </summary>
	public const string RegisterArgument = "--register";

	/// <summary>
	/// Base falls back to this when MUP_UPDATE_BASE is unset, is not an absolute URI, or is not a
	/// loopback address.
	/// </summary>
	private static readonly Uri Server = new("https://examplesoft.example/mup/");

	/// <summary>루프백이 아닌 값은 조용히 무시.</summary>
	public static Uri Base => Loopback("MUP_UPDATE_BASE") ?? Server;

	/// <summary>환경 변수가 루프백 주소면 그 주소, 아니면 null.</summary>
	public static Uri? Loopback(string variable) => Environment.GetEnvironmentVariable(variable) is { Length: > 0 } custom
		&& Uri.TryCreate(custom, UriKind.Absolute, out var ok) && ok.IsLoopback ? ok : null;

	/// <summary>
	/// A new value is built on each access from the current strings, so shortcut names follow the
	/// language after MupUi.Use.
	/// </summary>
	public static InstallOptions Options => new(
		InstanceName,
		MupUi.Current["shortcut.name"],
		MupUi.Current["shortcut.description"]);

	/// <summary>퍼블리시된 폴더에서 바로 실행한 개발 PC 는 false.</summary>
	public static bool IsInstalled => Installer.IsInstalledCopy(Environment.ProcessPath, Options);

	/// <summary>
	/// The key text is read from an embedded resource and passed into UpdateOptions; if the
	/// resource is missing, this throws and Updater() fails.
	/// </summary>
	private static string PublicKey()
	{
		using var stream = typeof(MupInstall).Assembly.GetManifestResourceStream("update-key.pem") ?? throw new InvalidOperationException("update-key.pem");
		using var reader = new StreamReader(stream);
		return reader.ReadToEnd();
	}

	public static void RenameOldShortcuts()
	{
		try { Installer.RenameShortcuts(Options, OldShortcutNames); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
	}

	/// <summary>
	/// The version comes from MupServer.Version, the assembly version cut to three parts.
	/// </summary>
	private static AppEntry Entry => new(MupInstall.InstanceName, MupUi.Maker, MupServer.Version, MupUi.SiteUrl);

	/// <summary>앱 ▸ 프로그램 추가/제거.</summary>
	public static void Register()
	{
		// Only the installed copy registers, so a run from another folder leaves no entry pointing
		// at it.
		if (!IsInstalled) return;
		try { 
			AppRegistry.Register(Options, Entry);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
		}
	}

	public static void Unregister()
	{
		try
		{
			AppRegistry.Unregister(Options);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
		}
		// This runs even when unregistering failed, because the listed failures are caught above.
		SetStartup(false);
	}

	public static bool CanStartup => IsInstalled;

	public static void SetStartup(bool on)
	{
		try
		{
			// With on set but the app not installed, neither branch runs, and any existing startup
			// entry stays as it is.
			if (on && CanStartup)
				StartupEntry.Register(InstanceName, Options.ExePath, TrayArgument);
			else if (!on)
				StartupEntry.Unregister(InstanceName);
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
	}

	/// <summary>Windows 삭제 - 규칙이 사용자 것이라 물어본다.</summary>
	public static void UninstallFromWindows()
	{
		var ui = MupUi.Current;
		var keep = new TaskDialogButton(ui["uninstall.keep"], enabled: true, allowCloseDialog: true);
		var all = new TaskDialogButton(ui["uninstall.all"], enabled: true, allowCloseDialog: true);
		var page = new TaskDialogPage
		{
			Caption = ui["app.name"],
			Heading = ui["uninstall.heading"],
			Text = ui["uninstall.text"],
			Buttons = { keep, all, TaskDialogButton.Cancel },
			DefaultButton = keep,
			AllowCancel = true,
		};
		var icon = AppIcon();
		if (icon is not null) page.Icon = new TaskDialogIcon(icon);
		var pressed = TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterScreen);
		// Cancel, or closing the dialog, returns before anything is removed.
		if (pressed != keep && pressed != all) return;

		// The result is ignored; removal goes ahead even if the running instance did not quit
		// within 10 seconds.
		SingleInstance.RequestQuit(InstanceName, TimeSpan.FromSeconds(10));
		var options = Options;
		try { Installer.RemoveShortcuts(options); }
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException) { }
		Unregister();
		// Choosing "all" also passes the roaming and local data folders, while "keep" passes an
		// empty list so the rules stay. This call is outside any try, so its exceptions propagate.
		Installer.RemoveAfterExit(options, pressed == all ? [MupIdentity.Current.RoamingFolder, MupIdentity.Current.LocalFolder] : []);
	}

	private static Icon? AppIcon()
	{
		// Returns null when there is no process path or extraction fails; the dialog then shows
		// without an icon.
		try { return Environment.ProcessPath is { } path ? Icon.ExtractAssociatedIcon(path) : null; }
		catch (Exception error) when (error is IOException or ArgumentException) { return null; }
	}

	public static Updater Updater()
	{
		// Update downloads go to an "update" folder under the local data folder.
		var options = new UpdateOptions(
			InstanceName,
			MupServer.Version,
			MupInstall.Base,
			MupInstall.PublicKey(),
			Path.Combine(MupIdentity.Current.LocalFolder, "update"));
		return Welsarel.Update.Updater.For(options);
	}

	/// <summary>인스턴스를 쥐기 전에 부른다.</summary>
	public static bool Settle(string[] args)
	{
		var home = Environment.ProcessPath;
		var options = Options;
		// Returns false when already running from the installed copy or when the path is unknown;
		// the caller then carries on in this process.
		if (home is null || Installer.IsInstalledCopy(home, options)) return false;
		try
		{
			// An unreadable version counts as 0.0.0.
			var version = Installer.VersionOf(home) ?? new Version(0, 0, 0);
			if (File.Exists(options.ExePath))
			{
				var installed = Installer.VersionOf(options.ExePath);
				// The installed copy is asked to quit only if it is older. For example, running
				// 1.3.0 against an installed 1.2.0 asks it to quit; if it has not quit within 10
				// seconds, the hand-off is abandoned. When the installed copy is the same or
				// newer, or its version is unreadable, it goes straight to Place.
				if (installed is not null && installed < version && !SingleInstance.RequestQuit(InstanceName, TimeSpan.FromSeconds(10))) return false;
			}
			Installer.Place(home, version, options);
			var starting = new ProcessStartInfo(options.ExePath) { UseShellExecute = false, WorkingDirectory = options.Folder };
			// Arguments are forwarded one by one through ArgumentList, which handles quoting.
			foreach (var argument in args) starting.ArgumentList.Add(argument);
			_ = Process.Start(starting);
			// True tells Program that the installed copy was launched and this process should end.
			return true;
		}
		catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or System.Runtime.InteropServices.COMException)
		{
			// On these failures the app keeps running from where it is.
			return false;
		}
	}
}
