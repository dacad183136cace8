namespace Welsarel.Core;

/// <summary>
/// One node of a menu tree. UI-free: items are identified by <see cref="Id"/>, and an item with children is a container.
/// </summary>
public sealed record MenuItemDef(
    string Id,
    string Label,
    string Keys,
    bool Divider,
    bool Hidden,
    bool Disabled,
    string Build,
    IReadOnlyList<MenuItemDef> Children,
    string? Icon = null)
{
    /// <summary>
    /// Container status depends only on Children, so an item with an empty list is a leaf even when
    /// its Build is set.
    /// </summary>
    public bool IsContainer => Children.Count > 0;
}
