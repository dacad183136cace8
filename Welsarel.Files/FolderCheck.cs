namespace Welsarel.Files;

/// <summary>What <see cref="TargetFolders.Check"/> found for a folder name under the target root.</summary>
public enum FolderCheck { Ok, InvalidName, OutsideTarget, FileExists, IsLink }
