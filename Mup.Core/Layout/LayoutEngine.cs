/*
 * Defines the immutable records passed into and returned from a layout pass: the input carries
 * displays, spacing, folders and icon spots; the result maps string keys to target points and
 * lists names left unplaced.
 */
using Welsarel.Core;

namespace Mup.Core.Layout;

public sealed record LayoutInput(
    IReadOnlyList<Display> Displays,
    Pt Spacing,
    Pt Offset,
    Box? FolderArea,
    IReadOnlyList<string> RuleFolders,
    IReadOnlyList<IconSpot> Icons,
    ScreenMode Mode = ScreenMode.PerScreen,
    Box? Monitor = null,
    IconOrder Order = IconOrder.Keep,
    IReadOnlySet<string>? Pinned = null);

public sealed record LayoutResult(
    IReadOnlyDictionary<string, Pt> Targets,
    Box FolderArea,
    int FolderOverflowRows,
    IReadOnlyList<string> NotPlaced,
    IReadOnlyList<string> MissingFolders);
