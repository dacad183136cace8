namespace Welsarel.Files;

/// <summary>What an undo did with one file.</summary>
public enum UndoCode
{
    Restored,
    RestoredRenamed,
    /// <summary>An earlier undo had already put it back under its own name.</summary>
    AlreadyRestored,
    /// <summary>An earlier undo had already put it back under a numbered name.</summary>
    AlreadyRestoredRenamed,
    NotMoved,
    Changed,
    Vanished,
    InUse,
    AccessDenied,
    PathTooLong,
    Error,
}

/// <summary>What an undo did with a folder the run had made.</summary>
public enum FolderUndoCode { Deleted, NotEmpty, Missing, Kept }
