namespace CoreUpload.Security;

/// <summary>
/// Makes a client-sent folder-upload path safe to keep.
/// </summary>
public static class RelativeUploadPath
{
    /// <summary>
    /// <c>\</c> read as <c>/</c>; empty, <c>.</c> and <c>..</c> segments and any root or drive
    /// dropped. Null when nothing is left.
    /// </summary>
    public static string? Sanitize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var segments = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(s => s is not ("." or "..") && !s.Contains(':'));
        string joined = string.Join('/', segments);
        return joined.Length == 0 ? null : joined;
    }
}
