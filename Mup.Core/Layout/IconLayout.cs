using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Welsarel.Core;

namespace Mup.Core.Layout;

/// <summary>좌표 계산. 실제로 옮기거나(<see cref="Board"/>), 고치지(<see cref="Plan"/>) 않는다 — 순수 함수.</summary>
public static class IconLayout
{
	public static LayoutResult Arrange(LayoutInput input)
	{
		if (input.Displays.Count == 0) throw new ArgumentException("모니터가 없다", nameof(input));
		int cw = Math.Max(1, input.Spacing.X), ch = Math.Max(1, input.Spacing.Y);
		var primary = input.Displays.FirstOrDefault(d => d.Primary) ?? input.Displays[0];
		var monitor = input.Monitor is { } w
			? input.Displays.FirstOrDefault(d => d.Bounds == w) ?? primary
			: primary;
		var home = input.FolderArea ?? DefaultArea(monitor.WorkArea, ch);
		var folderDisplay = DisplayOf(input.Displays, new Pt(home.X + home.Width / 2, home.Y + home.Height / 2))
					?? primary;

		var targets = new Dictionary<string, Pt>(StringComparer.OrdinalIgnoreCase);
		var taken = input.Displays.ToDictionary(d => d, _ => new HashSet<(int Col, int Row)>());
		var present = input.Icons.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var folderSet = input.RuleFolders.ToHashSet(StringComparer.OrdinalIgnoreCase);
		// Rule folders are left out of the pinned set, so a folder that is both pinned and a rule
		// folder is moved into the folder area.
		var pinned = input.Icons.Where(i => input.Pinned?.Contains(i.Path) == true && !folderSet.Contains(i.Path)).ToList();
		foreach (var i in pinned)
		{
			var d = DisplayOf(input.Displays, i.Position);
			// Pinned icons reserve their nearest cell first, so folders and sorted icons go around
			// them. Pinned icons outside every display reserve nothing.
			if (d is not null) taken[d].Add(Grid.Of(d, input.Offset, cw, ch).Nearest(i.Position));
		}

		var folders = input.RuleFolders.Where(present.Contains).ToList();
		var notPresent = input.RuleFolders.Where(f => !present.Contains(f)).ToList();

		var grid = Grid.Of(folderDisplay, input.Offset, cw, ch);
		// Rounds up so the first folder column starts at or right of the area's left edge; clamped
		// to 0 when the area begins left of the grid origin.
		int c0 = Math.Max(0, CeilDiv(home.X - grid.OriginX, cw));
		// Last column whose full cell fits inside the area: with home.X=0, Right=300, origin 0 and
		// cw=100, c1=(300-0-100)/100+1=3, so columns 0..2.
		int c1 = Math.Min(grid.Columns, (home.Right - grid.OriginX - cw) / cw + 1);
		int r0 = Math.Max(0, CeilDiv(home.Y - grid.OriginY, ch));
		int r1 = Math.Min(grid.Rows, (home.Bottom - grid.OriginY - ch) / ch + 1);
		int columns = Math.Max(1, c1 - c0);

		// 구역 맨 위 줄부터 채우고 줄마다 가운데 정렬한다. 모자란 행은 구역 아래로 넘어간다.
		int visibleRows = Math.Max(1, r1 - r0);
		int rows = (folders.Count + columns - 1) / columns;
		var folderCells = Enumerable.Range(0, folders.Count)
				.Select(i =>
				{
					// The last row may hold fewer than columns folders; onRow counts them so
					// (columns - onRow) / 2 centres that row. With 5 folders and 3 columns, row 1
					// holds 2 and starts one cell in after integer division.
					int row = i / columns, onRow = Math.Min(columns, folders.Count - row * columns);
					return (Col: c0 + (columns - onRow) / 2 + i % columns, Row: r0 + row);
				}).ToList();
		// Centred cells ignore pinned icons; if any collides, the layout falls back to a
		// left-to-right scan that skips taken cells and loses centring.
		if (folderCells.Any(taken[folderDisplay].Contains))
		{
			// 구역 맨 위부터 비는 칸을 차례로 찾는다.
			folderCells.Clear();
			// The row bound goes past grid.Rows so folders can spill below the screen instead of
			// being dropped; folders.Count extra rows is enough even if every cell in the area's
			// columns is taken.
			for (int r = r0; folderCells.Count < folders.Count && r < grid.Rows + folders.Count; r++)
				for (int c = c0; c < c0 + columns && folderCells.Count < folders.Count; c++)
				{
					if (taken[folderDisplay].Contains((c, r))) continue;
					folderCells.Add((c, r));
				}

			// Rows are recounted from the cells actually used, since skipped cells can push
			// folders further down than the centred layout would.
			rows = folderCells.Count == 0 ? 0 : folderCells.Max(c => c.Row) - r0 + 1;
		}

		for (int i = 0; i < folders.Count && i < folderCells.Count; i++)
		{
			taken[folderDisplay].Add(folderCells[i]);
			targets[folders[i]] = grid.Point(folderCells[i]);
		}

		// Overflow is how many folder rows fall below the visible area, for example 3 rows needed
		// with 2 visible gives 1.
		int overflow = Math.Max(0, rows - visibleRows);

		var pinnedSet = pinned.Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		var icons = Sort(input.Icons.Where(i => !folderSet.Contains(i.Path) && !pinnedSet.Contains(i.Path)), input.Order).ToList();
		var notPlaced = new List<string>();
		switch (input.Mode)
		{
		case ScreenMode.PerScreen:
			foreach (var group in icons.GroupBy(i => DisplayOf(input.Displays, i.Position) ?? primary))
				Place([.. group], [group.Key]);
			break;
		case ScreenMode.Selected:
			Place(icons.Where(i => (DisplayOf(input.Displays, i.Position) ?? primary) == monitor).ToList(), [monitor]);
			break;
		default:
			Place(icons, input.Displays.OrderBy(d => d.Bounds.X).ThenBy(d => d.Bounds.Y).ToList());
			break;
		}
		return new(targets, home, overflow, notPlaced, notPresent);

		void Place(List<IconSpot> icons, List<Display> displays)
		{
			var q = new Queue<IconSpot>(icons);
			foreach (var d in displays)
			{
				var displayGrid = Grid.Of(d, input.Offset, cw, ch);
				// Fills column by column, top to bottom, so sort order reads down each column;
				// HashSet.Add returning false skips cells already held by pins or folders.
				for (int c = 0; c < displayGrid.Columns && q.Count > 0; c++)
					for (int r = 0; r < displayGrid.Rows && q.Count > 0; r++)
						if (taken[d].Add((c, r))) targets[q.Dequeue().Path] = displayGrid.Point((c, r));
			}
			// Icons left when every display is full are reported rather than stacked.
			notPlaced.AddRange(q.Select(i => i.Path));
		}
	}

	// 종류별로 분류한다: 가상(경로가 아닌 것) < 폴더 < 파일.
	static int Kind(IconSpot i) => Path.IsPathRooted(i.Path) && !i.Path.StartsWith("::", StringComparison.Ordinal)
		? i.IsFolder ? 1 : 2
		: 0;

	// 숫자를 사람 순서대로 — "a2.txt" 가 "a10.txt" 보다 앞이다.
	static readonly StringComparer NameOrder = StringComparer.Create(
			CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering);

	static string NameOf(IconSpot i) => Path.GetFileName(Path.TrimEndingDirectorySeparator(i.Path));

	static string TypeOf(IconSpot i) =>
		Kind(i) == 2 ? i.TypeName ?? Path.GetExtension(i.Path).TrimStart('.').ToLowerInvariant() : "";

	/// <summary>종류별로 모으고 그 안을 <paramref name="order"/> 대로 정렬한다. 칸을 채우는 순서가 곧 보이는 순서다.</summary>
	public static IEnumerable<IconSpot> Sort(
			IEnumerable<IconSpot> icons, IconOrder order) =>
			order switch
			{
				IconOrder.Name => icons.OrderBy(Kind).ThenBy(NameOf, NameOrder),
				IconOrder.Size => icons.OrderBy(Kind).ThenBy(i => i.Size).ThenBy(NameOf, NameOrder),
				IconOrder.TypeThenTime or IconOrder.Type =>
					icons.OrderBy(Kind).ThenBy(TypeOf, NameOrder).ThenBy(NameOf, NameOrder),
				IconOrder.Date => icons.OrderBy(Kind).ThenByDescending(i => i.Modified).ThenBy(NameOf, NameOrder),
				_ => icons.OrderBy(i => i.Position.X).ThenBy(i => i.Position.Y), // 사용자 배치
			};

	/// <summary>자리에 따른 폴더 구역. 가장자리 구역은 그 가장자리를 따라 두 칸 폭을 쓴다.</summary>
	public static Box PlaceArea(Box workArea, FolderPlace place, Pt spacing, Pt offset)
	{
		int cw = Math.Max(1, spacing.X), ch = Math.Max(1, spacing.Y);
		// Both counts are held to at least 2 so the two-cell Bottom and Right areas never start
		// above or left of the offset origin.
		int rows = Math.Max(2, (workArea.Height - offset.Y) / ch);
		int columns = Math.Max(2, (workArea.Width - offset.X) / cw);
		int top = workArea.Y + offset.Y, left = workArea.X + offset.X;
		return place switch
		{
			FolderPlace.Top => new Box(workArea.X, top, workArea.Width, 2 * ch),
			FolderPlace.Middle => DefaultArea(workArea, ch),
			FolderPlace.Left => new Box(left, workArea.Y, 2 * cw, workArea.Height),
			FolderPlace.Right => new Box(left + (columns - 2) * cw, workArea.Y, 2 * cw, workArea.Height),
			_ => new Box(workArea.X, top + (rows - 2) * ch, workArea.Width, 2 * ch), // Bottom
		};
	}

	/// <summary>작업 영역 위에서 1/3 지점부터 아이콘 두 칸 높이의 구역.</summary>
	public static Box DefaultArea(Box workArea, int cellHeight) =>
			new(workArea.X, workArea.Y + workArea.Height / 3, workArea.Width, 2 * cellHeight);

	/// <summary>지금 아이콘들이 있는 자리로 여백을 집는다. 각 아이콘의 모니터 작업 영역 기준 — 최빈값이 여럿이면 작은 쪽.</summary>
	public static Pt GuessOffset(IReadOnlyList<Display> displays, IReadOnlyList<IconSpot> icons, Pt spacing)
	{
		static int Mode(IEnumerable<int> values, int fallback) =>
				values.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key)
						.Select(g => g.Key).DefaultIfEmpty(fallback).First();
		var pairs = icons.Select(i => (I: i, D: DisplayOf(displays, i.Position))).Where(x => x.D is not null).ToList();
		// Mod keeps remainders in 0..spacing-1 even for icons left of or above the work area
		// origin, where % alone would go negative.
		int x = Mode(pairs.Select(x => Mod(x.I.Position.X - x.D!.WorkArea.X, spacing.X)),
				Math.Max(0, (spacing.X - 48) / 2)); // 아이콘은 48폭 안에 놓인다
		int y = Mode(pairs.Select(x => Mod(x.I.Position.Y - x.D!.WorkArea.Y, spacing.Y)), 2);
		return new(x, y);
	}

	static Display? DisplayOf(IReadOnlyList<Display> displays, Pt p) =>
			displays.FirstOrDefault(d => d.Bounds.Contains(p));

	static int CeilDiv(int a, int b) => (int)Math.Ceiling((double)a / b);
	static int Mod(int a, int b) => ((a % b) + b) % b;

	readonly record struct Grid(int OriginX, int OriginY, int Cw, int Ch, int Columns, int Rows)
	{
		public static Grid Of(Display d, Pt offset, int cw, int ch)
		{
			var area = d.WorkArea;
			int ox = area.X + offset.X, oy = area.Y + offset.Y;
			return new(ox, oy, cw, ch, Math.Max(1, (area.Right - ox) / cw), Math.Max(1, (area.Bottom - oy) / ch));
		}

		public Pt Point((int Col, int Row) cell) => new(OriginX + cell.Col * Cw, OriginY + cell.Row * Ch);
		/// <summary>
		/// Rounds to the closest cell and clamps, so points beyond the grid edges snap to the
		/// border cells.
		/// </summary>
		public (int Col, int Row) Nearest(Pt p) => (
				Math.Clamp((int)Math.Round((double)(p.X - OriginX) / Cw), 0, Columns - 1),
				Math.Clamp((int)Math.Round((double)(p.Y - OriginY) / Ch), 0, Rows - 1));
	}
}
