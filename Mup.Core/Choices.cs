namespace Mup.Core;

/// <summary>Subfolders by the file's date inside each rule folder.</summary>
public enum DateFolders { None, Month, Year }

/// <summary>When auto-tidy moves a place's new files: after a quiet minute, after ten, or at 17:00.</summary>
public enum AutoTiming { Minutes1, Minutes10, FivePm }

/// <summary>What to do with the icons when the monitors change.</summary>
public enum DisplayChange { Ask, Restore, Off }

/// <summary>Why a folder can't be a place; <see cref="None"/> when it can.</summary>
public enum PlaceProblem { None, Network, DriveRoot, ProfileRoot, AppData, Duplicate, Missing }
