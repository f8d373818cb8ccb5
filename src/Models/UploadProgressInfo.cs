namespace CoreUpload.Models;

/// <summary>
/// Progress of one chunked upload.
/// </summary>
public class UploadProgressInfo
{
    public string FileName { get; set; } = string.Empty;
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
    public int ChunksReceived { get; set; }
    public int TotalChunks { get; set; }
}
