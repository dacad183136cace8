using Welsarel.Core;

namespace Mup.Core.Layout;

/// Where an item is put. `Path` is the item's path, the key that identifies
/// the item from one computed layout to the next, with the details it can be
/// sorted by.
public sealed record IconSpot(
	string Path,
	Pt Position,
	bool IsFolder = false,
	DateTime Modified = default,
	long Size = 0,
	string? TypeName = null);
