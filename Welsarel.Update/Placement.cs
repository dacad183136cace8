/*
 * Names three outcomes, numbered zero to two: Fresh, Replaced and Kept.
 */
namespace Welsarel.Update {
	public enum Placement {
		Fresh = 0,
		Replaced = 1,
		Kept = 2,
	}
}
