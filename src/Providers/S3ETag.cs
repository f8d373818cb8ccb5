namespace CoreUpload.Providers;

/// <summary>
/// One form for an S3 ETag, so list-parts answers and complete requests agree.
/// </summary>
public static class S3ETag
{
    /// <summary>
    /// Trimmed, with surrounding quotes removed.
    /// </summary>
    public static string Normalize(string? etag) => (etag ?? string.Empty).Trim().Trim('"');
}
