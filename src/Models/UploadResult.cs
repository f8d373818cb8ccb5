/*
 * A success or failure result for one stored file, with the error text set only when the upload
 * fails.
 */
namespace CoreUpload.Models;

/// <summary>
/// Outcome of storing one file.
/// </summary>
public class UploadResult
{
    public bool Success { get; set; }
    public Guid FileGuid { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Leaves FileGuid empty and FileSize at 0.
    /// </summary>
    public static UploadResult Error(string message) => new() { Success = false, ErrorMessage = message };
}
