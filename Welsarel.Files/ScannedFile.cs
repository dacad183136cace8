namespace Welsarel.Files;

/// <summary>Why a scanned file is never offered to the rules.</summary>
public enum SkipReason { Self, Link, System, Hidden, Temporary }

/// <summary>One file as a scan found it. <see cref="Skip"/> is null for a file the rules may move.</summary>
public sealed record ScannedFile(
    string Name,
    string FullPath,
    long Length,
    DateTime LastWriteUtc,
    FileAttributes Attributes,
    SkipReason? Skip,
    DateTime CreationUtc);

/// <summary>A list its holder can't change.</summary>
public sealed class ReadOnly<T>(IList<T> items) : System.Collections.ObjectModel.ReadOnlyCollection<T>(items);
