using CoreUpload.Models;

namespace CoreUpload.Services;

/// <summary>
/// Validates, stores and serves uploaded files.
/// </summary>
public interface IUploadService
{
    /// <summary>
    /// Validates and stores one file; <paramref name="relativePath"/> is the sanitized folder-upload path.
    /// </summary>
    Task<UploadResult> UploadFileAsync(Stream stream, string fileName, long length, string? contentType, string? relativePath, CancellationToken cancellationToken = default);
    Task<UploadResult> UploadFileAsync(Stream stream, string fileName, long length, string? contentType, CancellationToken cancellationToken);

    /// <summary>
    /// Keeps part <paramref name="chunkIndex"/> (0-based) of <paramref name="totalChunks"/>.
    /// </summary>
    Task<UploadResult> UploadChunkAsync(string uploadId, int chunkIndex, int totalChunks, string fileName, long fileSize, Stream body);
    /// <summary>
    /// Part index to stored bytes; null when the upload is unknown.
    /// </summary>
    Task<IReadOnlyDictionary<int, long>?> GetChunkStatusAsync(string uploadId);
    /// <summary>
    /// Joins all parts in order into one stored file.
    /// </summary>
    Task<UploadResult> CompleteChunkedUploadAsync(string uploadId, string fileName, int totalChunks, string? relativePath);

    Task<UploadedFileInfo?> GetFileInfoAsync(Guid fileGuid);
    Task<Stream> OpenFileAsync(Guid fileGuid);
    Task DeleteFileAsync(Guid fileGuid);
    Task<UploadedFileInfo?> FindByHashAsync(string hash, long size);

    /// <summary>
    /// The reason a file would be refused, or null when it is allowed.
    /// </summary>
    string? ValidateFile(string fileName, long fileSize, string? contentType);
}
