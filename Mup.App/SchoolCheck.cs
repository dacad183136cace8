/*
 * Runs a diagnostic on the PC. It writes to both app folders, makes a timestamped test folder on
 * the desktop with one file, plans and executes moving that file by a single rule, then undoes the
 * move from its journal. Each step is written to a text report and added as a CheckStep, and
 * Program sends the steps to the server. The finally block deletes the test folder and shows the
 * report even if planning or moving throws.
 */
using System.IO;
using System.Text;
using System.Windows.Forms;
using Mup.Core;
using Welsarel.Connect;
using Welsarel.Core;
using Welsarel.Files;

namespace Mup.App;

internal static class SchoolCheck
{
	public static IReadOnlyList<CheckStep> Run()
	{
		var report = new StringBuilder();
		var steps = new List<CheckStep>();

		void Line(string text) => report.AppendLine(text);

		// Catches every exception so one failing step does not stop the rest; the returned step
		// keeps only the exception type name, while the message goes into the report text.
		bool Step(string name, Action action)
		{
			try
			{
				action();
				Line("○ " + name);
				steps.Add(new CheckStep(name, true, ""));
				return true;
			}
			catch (Exception error)
			{
				Line($"✕ {name}: {error.GetType().Name} — {error.Message}");
				steps.Add(new CheckStep(name, false, error.GetType().Name));
				return false;
			}
		}

		var exe = Environment.ProcessPath ?? "?";
		Line("exe 자리: " + exe);
		// For example, 15,728,640 bytes shows as 15.0 MB; a missing exe shows 0.0.
		Line($"exe 크기: {(File.Exists(exe) ? new FileInfo(exe).Length / 1024d / 1024d : 0d):0.0} MB");
		Line("Windows: " + Environment.OSVersion.VersionString + " · " + (Environment.Is64BitOperatingSystem ? "64비트" : "32비트"));
		Line("");
		Step("규칙 · 설정 폴더(%AppData%\\mup) 쓰기", () => WriteAndDelete(MupIdentity.Current.RoamingFolder));
		Step("기록 폴더(%LocalAppData%\\mup) 쓰기", () => WriteAndDelete(MupIdentity.Current.LocalFolder));

		var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
		Line("바탕화면: " + desktop);
		// The HHmmss suffix keeps runs in different seconds from using the same folder.
		var root = Path.Combine(desktop, $"mup-시험-{DateTime.Now:HHmmss}");
		try
		{
			// Because && short-circuits, the file is made only if the folder was, and planning
			// runs only if both steps succeed.
			if (Step("바탕화면에 시험 폴더 만들기", () => Directory.CreateDirectory(root))
				&& Step("시험 폴더에 파일 만들기", () => File.WriteAllText(Path.Combine(root, "시험.txt"), "mup")))
			{
				var plan = PlanBuilder.Create(
					SourceTarget.InPlace(root),
					FolderScanner.Scan(root, exe),
					["문서"],
					f => f.Name == "시험.txt" ? "문서" : null,
					null,
					null);
				// The journal sits inside root, so the recursive delete in finally removes it as
				// well.
				var result = Executor.Run(plan, Path.Combine(root, "journal"), null);

				// With no outcomes the code is null, which counts as not moved and reports "없음".
				var code = result.Outcomes.FirstOrDefault()?.Code;
				var moved = code == MoveCode.Moved;
				var detail = result.Stopped
					? "기록 실패 " + result.StopReason?.GetType().Name
					: code?.ToString() ?? "없음";
				Line((moved ? "○" : "✕") + " 규칙 폴더 만들고 파일 옮기기: " + detail);
				steps.Add(new CheckStep("규칙 폴더 만들고 파일 옮기기", moved, detail));

				// Undo runs only when the executor returned a journal path.
				if (result.JournalPath is { } journal)
				{
					var undo = Undoer.Undo(journal);
					var codes = string.Join(", ", undo.Outcomes.Select(o => o.Code));
					Line((undo.Complete ? "○" : "✕") + " 되돌리기: " + codes);
					steps.Add(new CheckStep("되돌리기", undo.Complete, codes));
				}
			}
		}
		finally
		{
			// Running the delete through Step keeps a failure here from hiding the report.
			Step("시험 폴더 지우기", () =>
			{
				if (Directory.Exists(root)) Directory.Delete(root, true);
			});
			MessageBox.Show(report.ToString(), "mup 학교 PC 확인", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}
		return steps;
	}

	private static void WriteAndDelete(string folder)
	{
		var path = Path.Combine(folder, "school-check.txt");
		// Any write or delete failure propagates to Step, which records it as a failed step.
		AtomicFile.WriteAllText(path, DateTimeOffset.Now.ToString("O"));
		File.Delete(path);
	}
}
