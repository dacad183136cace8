namespace Mup.Core.Layout;

/// <summary>Which screens the icons are arranged on.</summary>
public enum ScreenMode
{
    /// <summary>Each screen keeps its own icons.</summary>
    PerScreen,
    /// <summary>Only the chosen screen is arranged.</summary>
    Selected,
    /// <summary>All screens, filled left to right.</summary>
    All,
}

/// <summary>The order the other icons are laid out in; <see cref="Keep"/> keeps the user's own.</summary>
public enum IconOrder { Keep, Name, Size, Type, TypeThenTime, Date }

/// <summary>Where the rule folders go on the screen.</summary>
public enum FolderPlace { Middle, Top, Bottom, Left, Right, Custom }
