/*
 * Pure arithmetic tests for the icon layout, using two side-by-side displays, a 100 by 100 grid
 * and a grid offset of 10 by 5. The icon fixture has three folders, one excluded text file, two
 * text files on the left screen and one on the right screen. A shared Arrange helper varies only
 * the screen mode and the screen picked. Further tests check folder overflow and missing folders,
 * the area each folder place maps to, and how the grid offset is read from icon positions.
 */
using Mup.Core.Layout;
using Welsarel.Core;
using Xunit;

namespace Mup.Tests;

public class LayoutTests
{
    /// <summary>
    /// The work areas are 40 pixels shorter than the bounds; Left is the primary display.
    /// </summary>
    static readonly Display Left = new(new(0, 0, 1920, 1080), new(0, 0, 1920, 1040), 96, true);
    static readonly Display Right = new(new(1920, 0, 1280, 1024), new(1920, 0, 1280, 984), 96, false);
    static readonly Pt Spacing = new(100, 100), Offset = new(10, 5);
    static readonly string[] Folders = [@"C:\d\문서", @"C:\d\사진", @"C:\d\음악"];

    /// <summary>
    /// Positions decide the screen each icon belongs to: x below 1920 is Left, and c.txt at 2500 is
    /// on Right.
    /// </summary>
    static readonly IconSpot[] Icons =
    [
        new(@"C:\d\문서", new(300, 900), IsFolder: true),
        new(@"C:\d\사진", new(2500, 700), IsFolder: true),
        new(@"C:\d\음악", new(700, 100), IsFolder: true),
        new(@"C:\d\keep.txt", new(1612, 903)),
        new(@"C:\d\b.txt", new(500, 500)),
        new(@"C:\d\a.txt", new(600, 600)),
        new(@"C:\d\c.txt", new(2500, 300)),
    ];

    /// <summary>
    /// With no area given, the layout picks the folder area itself. Files are ordered by name, and
    /// keep.txt is excluded ignoring case.
    /// </summary>
    static LayoutResult Arrange(ScreenMode mode, Box? monitor = null, Box? area = null) =>
        IconLayout.Arrange(new LayoutInput([Left, Right], Spacing, Offset, area, Folders, Icons, mode, monitor,
            IconOrder.Name, new HashSet<string>([@"C:\d\keep.txt"], StringComparer.OrdinalIgnoreCase)));

    [Fact]
    public async Task FoldersGoToTheirAreaAndEachScreenKeepsItsIcons()
    {
        var result = Arrange(ScreenMode.PerScreen);
        // With no area given, the folders go to the primary display's default area.
        Assert.Equal(IconLayout.DefaultArea(Left.WorkArea, 100), result.FolderArea);
        // One row, centred in the area, in rule order.
        Assert.Equal([new Pt(810, 405), new Pt(910, 405), new Pt(1010, 405)], Folders.Select(f => result.Targets[f]));
        // The excluded file gets no target at all, so it stays where it is.
        Assert.False(result.Targets.ContainsKey(@"C:\d\keep.txt"));
        // Sorted by name, down the first column of their own screen.
        Assert.Equal(new Pt(10, 5), result.Targets[@"C:\d\a.txt"]);
        // b.txt sits one spacing below a.txt. c.txt starts Right's own first column at 1920 plus
        // the offset of 10, giving 1930.
        Assert.Equal(new Pt(10, 105), result.Targets[@"C:\d\b.txt"]);
        Assert.Equal(new Pt(1930, 5), result.Targets[@"C:\d\c.txt"]);
        Assert.Empty(result.NotPlaced);
        Assert.Equal(0, result.FolderOverflowRows);
    }

    [Fact]
    public async Task TheSelectedScreenAloneIsArrangedAndAllScreensFillFromTheLeft()
    {
        // Only the right screen is arranged, so c.txt is the only text file moved, and the folders
        // go into Right's work area.
        var selected = Arrange(ScreenMode.Selected, Right.Bounds);
        Assert.Equal([@"C:\d\c.txt"], selected.Targets.Keys.Where(k => k.EndsWith(".txt")));
        Assert.All(Folders, f => Assert.True(Right.WorkArea.Contains(selected.Targets[f])));

        // In All mode the three files share one column from Left's origin in name order, whatever
        // screen they came from.
        var all = Arrange(ScreenMode.All);
        Assert.Equal([new Pt(10, 5), new Pt(10, 105), new Pt(10, 205)],
            new[] { "a", "b", "c" }.Select(n => all.Targets[$@"C:\d\{n}.txt"]));
    }

    [Fact]
    public async Task FoldersThatDoNotFitOverflowAndMissingOnesAreNamed()
    {
        // The area is 300 by 100, which holds three columns at x 10, 110 and 210 and one row.
        // Twenty-five folders need nine rows, so eight rows overflow.
        string[] many = Enumerable.Range(1, 25).Select(i => $@"C:\d\f{i}").ToArray();
        var input = new LayoutInput([Left], Spacing, Offset, new Box(10, 5, 300, 100), [.. many, @"C:\d\gone"],
            many.Select(f => new IconSpot(f, new(900, 900), IsFolder: true)).ToList());
        var result = IconLayout.Arrange(input);
        Assert.Equal(8, result.FolderOverflowRows);
        // A folder the rules name but that has no icon is reported as missing.
        Assert.Equal([@"C:\d\gone"], result.MissingFolders);
        Assert.Equal(new Pt(10, 5), result.Targets[many[0]]);
        // The fourth folder starts the second row at y 105, below the area.
        Assert.Equal(new Pt(10, 105), result.Targets[many[3]]);
    }

    [Fact]
    public async Task AreasFollowTheirPlaceAndTheOffsetIsReadFromTheIcons()
    {
        // Top spans the full width and two rows from the offset's y. Bottom takes the last two
        // whole grid rows: (1040 - 5) / 100 gives 10 rows, and row 8 starts at 5 + 800 = 805.
        // Right works the same way across columns: 19 columns fit, and column 17 starts at 10 +
        // 1700 = 1710.
        Assert.Equal(new Box(0, 5, 1920, 200), IconLayout.PlaceArea(Left.WorkArea, FolderPlace.Top, Spacing, Offset));
        Assert.Equal(new Box(0, 805, 1920, 200), IconLayout.PlaceArea(Left.WorkArea, FolderPlace.Bottom, Spacing, Offset));
        Assert.Equal(new Box(10, 0, 200, 1040), IconLayout.PlaceArea(Left.WorkArea, FolderPlace.Left, Spacing, Offset));
        Assert.Equal(new Box(1710, 0, 200, 1040), IconLayout.PlaceArea(Left.WorkArea, FolderPlace.Right, Spacing, Offset));
        Assert.Equal(IconLayout.DefaultArea(Left.WorkArea, 100), IconLayout.PlaceArea(Left.WorkArea, FolderPlace.Middle, Spacing, Offset));

        IconSpot[] spots = [new("a", new(12, 7)), new("b", new(112, 307)), new("c", new(1932, 7)), new("d", new(47, 40))];
        // a, b and c all sit at 12, 7 modulo the spacing, each measured from its own screen's
        // origin, so the odd one, d, does not change the result.
        Assert.Equal(new Pt(12, 7), IconLayout.GuessOffset([Left, Right], spots, Spacing));
        // With no icons to read, a fixed fallback offset comes back.
        Assert.Equal(new Pt(26, 2), IconLayout.GuessOffset([Left], [], Spacing));
    }
}
