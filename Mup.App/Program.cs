/*
 * Picks one path from the command line and then exits or runs the main window. School-check mode
 * runs diagnostics and reports them before settings are loaded. Otherwise settings set the
 * language, and the uninstall and register arguments each do one job and return. A missing web
 * runtime stops with a prompt, and a copy that is not installed may hand off to the installed one.
 * Only after these checks does it claim the single instance and start MainForm.
 */
using System.Windows.Forms;
using Mup.Core;
using Mup.Core.Rules;
using Welsarel.Connect;
using Welsarel.Files;
using Welsarel.Update;
using Welsarel.Windows;

namespace Mup.App;

internal static class Program
{
	[STAThread]
	private static void Main(string[] args)
	{
		ApplicationConfiguration.Initialize();

		if (args.Contains("--school-check"))
		{
			// Blocking on the call is acceptable here because nothing else runs yet; a Blocked
			// state shows the warning and skips the checks and the report.
			if (MupServer.Current.HelloAsync(CancellationToken.None).GetAwaiter().GetResult() == ServerState.Blocked)
			{
				MessageBox.Show("이 PC 에서는 mup 을 쓸 수 없습니다.\n담당자에게 문의해 주세요.", "mup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			var steps = SchoolCheck.Run();
			MupServer.Current.ReportCheckAsync(AppServer.LocationKind(Environment.ProcessPath), steps, CancellationToken.None).GetAwaiter().GetResult();
			return;
		}

		var (settings, repaired) = MupSettings.Load();
		MupUi.Use(settings.Language);

		if (args.Contains(AppRegistry.UninstallArgument))
		{
			MupInstall.UninstallFromWindows();
			return;
		}
		if (args.Contains(MupInstall.RegisterArgument))
		{
			MupInstall.Register();
			return;
		}

		// This check comes before Settle, so a PC without the runtime never gets a copy placed.
		if (WebWindow.RuntimeVersion() is null)
		{
			var ui = MupUi.Current;
			if (MessageBox.Show(ui["webview.missing"], ui["shortcut.name"], MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
				WebWindow.OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
			return;
		}

		// True means the installed copy was started with the same arguments, so this process ends.
		if (MupInstall.Settle(args)) return;

		if (MupInstall.IsInstalled)
		{
			MupInstall.RenameOldShortcuts();
			MupInstall.Register();
			MupInstall.SetStartup(settings.StartWithWindows);
		}

		var at = Array.IndexOf(args, "--open");
		// For example, the arguments "--open" "D:\x" give "D:\x"; a trailing "--open" with no
		// value gives null.
		string? open = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;

		SingleInstance? instance = null;
		// With a debug port set, no instance is claimed and instance stays null.
		if (WebWindow.DebugPort == 0)
		{
			instance = SingleInstance.Claim(MupInstall.InstanceName);
			if (instance is null)
			{
				// A tray launch that finds a running instance exits silently; any other launch
				// asks the running one to show its window.
				if (!args.Contains(MupInstall.TrayArgument))
					SingleInstance.ShowFirst(MupInstall.InstanceName);
				return;
			}
			SingleInstance.RequestQuit(MupInstall.OtherInstanceName, TimeSpan.FromSeconds(5));
		}

		Application.Run(new MainForm(settings, repaired, open, instance, args.Contains("--updated"), args.Contains(MupInstall.TrayArgument)));
	}
}
