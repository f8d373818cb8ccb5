/*
 * Validates and stores uploads through the registered IUploaderProvider. A single upload is
 * streamed into a temp file, where its real size is counted and a SHA-256 hash is computed, and
 * only then handed to the provider. Chunked uploads store numbered part files in a folder per
 * upload id under the temp root, and progress is recomputed from disk after each part. Completion
 * joins the parts and passes the result through the same single-upload path, so the limits are
 * applied again to the actual bytes. ValidateFile checks size, extension and MIME type, and an
 * empty allow-list skips its check.
 */
using System.Security.Cryptography;
using CoreUpload.Configuration;
using CoreUpload.Models;
using CoreUpload.Providers;
using CoreUpload.Security;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace CoreUpload.Services;

public class UploadService : IUploadService
{
    /// <summary>
    /// A static instance maps file extensions to MIME types whenever no content type was sent.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    private readonly CoreUploadOptions _options;
    private readonly IUploaderProvider _provider;
    private readonly IUploadProgressService _progress;
    private readonly string _tempRoot;

    public UploadService(
        IOptions<CoreUploadOptions> options,
        IUploaderProvider provider,
        IUploadProgressService progress,
        IHostEnvironment environment)
    {
        _options = options.Value;
        _provider = provider;
        _progress = progress;
        _tempRoot = Path.Combine(environment.ContentRootPath, _options.TempDirectory);
    }

    public Task<UploadResult> UploadFileAsync(Stream stream, string fileName, long length, string? contentType, CancellationToken cancellationToken) =>
        UploadFileAsync(stream, fileName, length, contentType, null, cancellationToken);

    public async Task<UploadResult> UploadFileAsync(Stream stream, string fileName, long length, string? contentType, string? relativePath, CancellationToken cancellationToken = default)
    {
        // Only the last path segment is kept, with backslashes first read as slashes; "a\b\c.txt"
        // becomes "c.txt".
        fileName = Path.GetFileName(fileName.Replace('\\', '/'));
        // The type is resolved before validation, so the MIME allow-list also sees types guessed
        // from the extension.
        contentType = ResolveContentType(fileName, contentType);
        string? error = ValidateFile(fileName, length, contentType);
        if (error != null)
            return UploadResult.Error(error);

        // The declared length is only a claim: the bytes are counted and hashed on the way into
        // a temp file, and a stream that outgrows the limit is dropped there.
        Directory.CreateDirectory(_tempRoot);
        string tempPath = Path.Combine(_tempRoot, Guid.NewGuid().ToString("N") + ".upload");
        try
        {
            long size = 0;
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var temp = File.Create(tempPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    size += read;
                    // A limit of 0 or less means no limit; with a limit of 100 and two 60-byte
                    // reads, size reaches 120 on the second read and the upload fails, while the
                    // finally block removes the partial temp file.
                    if (_options.MaxFileSizeBytes > 0 && size > _options.MaxFileSizeBytes)
                        return UploadResult.Error(SizeError());
                    sha.AppendData(buffer, 0, read);
                    await temp.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }

            var record = new UploadedFileInfo
            {
                Guid = Guid.NewGuid(),
                FileName = fileName,
                FileSize = size,
                ContentType = contentType,
                Hash = Convert.ToHexStringLower(sha.GetHashAndReset()),
                RelativePath = relativePath,
            };
            // The temp file is reopened so the provider reads the bytes from the start.
            await using (var temp = File.OpenRead(tempPath))
                await _provider.SaveAsync(record, temp, cancellationToken);

            return new UploadResult { Success = true, FileGuid = record.Guid, FileName = fileName, FileSize = size };
        }
        finally
        {
            // Runs on success, on a size error and on exceptions alike, so no temp upload file is
            // left behind.
            File.Delete(tempPath);
        }
    }

    public async Task<UploadResult> UploadChunkAsync(string uploadId, int chunkIndex, int totalChunks, string fileName, long fileSize, Stream body)
    {
        // The id becomes a folder name, so it must match the safe pattern first.
        if (!UploadSessionId.IsValid(uploadId))
            return UploadResult.Error("Invalid upload id.");
        if (totalChunks <= 0 || chunkIndex < 0 || chunkIndex >= totalChunks)
            return UploadResult.Error("Invalid chunk index.");
        // Only the declared size and the name are checked here; the content type is inferred from
        // the extension.
        string? error = ValidateFile(fileName, fileSize, null);
        if (error != null)
            return UploadResult.Error(error);

        string dir = ChunkDirectory(uploadId);
        Directory.CreateDirectory(dir);
        // Written aside and moved into place, so an interrupted part never counts as stored.
        string partial = Path.Combine(dir, chunkIndex + ".tmp");
        await using (var part = File.Create(partial))
            await body.CopyToAsync(part);
        // The overwrite flag means a resent part replaces the earlier copy instead of failing.
        File.Move(partial, PartPath(dir, chunkIndex), overwrite: true);

        // The counts are rebuilt from the part files on disk, so a resent part is still counted
        // once.
        var parts = await GetChunkStatusAsync(uploadId) ?? new Dictionary<int, long>();
        _progress.Update(uploadId, p =>
        {
            p.FileName = fileName;
            p.TotalBytes = fileSize;
            p.TotalChunks = totalChunks;
            p.ChunksReceived = parts.Count;
            p.BytesReceived = parts.Values.Sum();
        });
        return new UploadResult { Success = true, FileName = fileName };
    }

    public Task<IReadOnlyDictionary<int, long>?> GetChunkStatusAsync(string uploadId)
    {
        if (!UploadSessionId.IsValid(uploadId) || !Directory.Exists(ChunkDirectory(uploadId)))
            return Task.FromResult<IReadOnlyDictionary<int, long>?>(null);

        var parts = new Dictionary<int, long>();
        foreach (var part in new DirectoryInfo(ChunkDirectory(uploadId)).EnumerateFiles("*.part"))
        {
            // Only files named "<integer>.part" count; the ".tmp" files still being written do not
            // match.
            if (int.TryParse(Path.GetFileNameWithoutExtension(part.Name), out int index))
                parts[index] = part.Length;
        }
        return Task.FromResult<IReadOnlyDictionary<int, long>?>(parts);
    }

    public async Task<UploadResult> CompleteChunkedUploadAsync(string uploadId, string fileName, int totalChunks, string? relativePath)
    {
        if (!UploadSessionId.IsValid(uploadId))
            return UploadResult.Error("Invalid upload id.");
        if (totalChunks <= 0)
            return UploadResult.Error("Invalid chunk count.");

        string dir = ChunkDirectory(uploadId);
        // Every index from 0 to totalChunks-1 must be present; parts numbered beyond that are
        // ignored.
        for (int i = 0; i < totalChunks; i++)
        {
            if (!File.Exists(PartPath(dir, i)))
                return UploadResult.Error($"Chunk {i} is missing.");
        }

        string joinedPath = Path.Combine(dir, "joined");
        await using (var joined = File.Create(joinedPath))
        {
            for (int i = 0; i < totalChunks; i++)
            {
                await using var part = File.OpenRead(PartPath(dir, i));
                await part.CopyToAsync(joined);
            }
        }

        UploadResult result;
        await using (var joined = File.OpenRead(joinedPath))
            result = await UploadFileAsync(joined, fileName, joined.Length, null, relativePath);

        // The chunk folder, including the joined file, and the progress entry are removed whether
        // or not the stored result succeeded.
        Directory.Delete(dir, recursive: true);
        _progress.Remove(uploadId);
        return result;
    }

    public Task<UploadedFileInfo?> GetFileInfoAsync(Guid fileGuid) => _provider.GetAsync(fileGuid);

    public async Task<Stream> OpenFileAsync(Guid fileGuid) =>
        await _provider.OpenReadAsync(fileGuid) ?? throw new FileNotFoundException($"File {fileGuid} has no stored content.");

    public Task DeleteFileAsync(Guid fileGuid) => _provider.DeleteAsync(fileGuid);

    public Task<UploadedFileInfo?> FindByHashAsync(string hash, long size) => _provider.FindByHashAsync(hash, size);

    public string? ValidateFile(string fileName, long fileSize, string? contentType)
    {
        if (_options.MaxFileSizeBytes > 0 && fileSize > _options.MaxFileSizeBytes)
            return SizeError();

        if (_options.AllowedExtensions.Length > 0)
        {
            // The leading dot and case are ignored on both sides, so "png", ".PNG" and "photo.png"
            // all line up.
            string extension = Path.GetExtension(fileName).TrimStart('.');
            if (!_options.AllowedExtensions.Any(a => a.TrimStart('.').Equals(extension, StringComparison.OrdinalIgnoreCase)))
                return $"File extension '.{extension}' is not allowed.";
        }

        if (_options.AllowedMimeTypes.Length > 0)
        {
            string type = ResolveContentType(fileName, contentType);
            if (!_options.AllowedMimeTypes.Any(m => MimeMatches(m, type)))
                return $"Content type '{type}' is not allowed.";
        }

        return null;
    }

    private string SizeError() => $"File exceeds the maximum size of {_options.MaxFileSizeBytes} bytes.";

    /// <summary>
    /// Each upload id gets its own folder directly under the temp root.
    /// </summary>
    private string ChunkDirectory(string uploadId) => Path.Combine(_tempRoot, uploadId);

    private static string PartPath(string dir, int index) => Path.Combine(dir, index + ".part");

    /// <summary>
    /// The sent content type, else the one the file's extension implies.
    /// </summary>
    private static string ResolveContentType(string fileName, string? contentType) =>
        !string.IsNullOrEmpty(contentType) ? contentType
        : ContentTypes.TryGetContentType(fileName, out var guessed) ? guessed
        : "application/octet-stream";

    /// <summary>
    /// Exact match, or a <c>type/*</c> pattern.
    /// </summary>
    private static bool MimeMatches(string pattern, string contentType) =>
        pattern.EndsWith("/*", StringComparison.Ordinal)
            ? contentType.StartsWith(pattern[..^1], StringComparison.OrdinalIgnoreCase)
            : pattern.Equals(contentType, StringComparison.OrdinalIgnoreCase);
}
