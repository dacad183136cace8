namespace Welsarel.Files;

/// <summary>
/// Tells whether two paths live on the same volume.
/// </summary>
public static class Volumes
{
    /// <summary>
    /// Two paths are on the same volume when Windows reports the same volume mount point for both.
    /// </summary>
    public static bool Same(string a, string b)
    {
        // Volume paths are compared without regard to case, so two spellings of one drive still
        // count as the same volume.
        return string.Equals(VolumeOf(a), VolumeOf(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string VolumeOf(string path)
    {
        // The full path is resolved first so a relative path is judged by the volume it actually
        // resolves to.
        var full = Path.GetFullPath(path);
        var buffer = new char[1024];

        if (Native.GetVolumePathName(full, buffer, (uint)buffer.Length))
        {
            // The buffer is zero-filled beyond the reported path, so trailing nulls are trimmed
            // before comparing.
            return new string(buffer).TrimEnd('\0');
        }

        // If Windows cannot tell, fall back to the path's root.
        return Path.GetPathRoot(full) ?? full;
    }
}
