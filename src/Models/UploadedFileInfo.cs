namespace CoreUpload.Models;

/// <summary>
/// The record kept beside each stored file.
/// </summary>
public class UploadedFileInfo
{
    public Guid Guid { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string ContentType { get; set; } = "application/octet-stream";
    /// <summary>
    /// SHA-256 of the content, lower-case hex.
    /// </summary>
    public string Hash { get; set; } = string.Empty;
    /// <summary>
    /// Sanitized folder-upload path; null for a plain upload.
    /// </summary>
    public string? RelativePath { get; set; }
}
