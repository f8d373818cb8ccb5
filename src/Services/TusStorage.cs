/*
 * Stores resumable TUS uploads on disk, one session per random id. A data file grows as PATCH
 * bodies are appended, and a JSON metadata file records the declared total length, file name and
 * content type. The current offset is simply the data file's length, so no separate counter can
 * drift from the bytes. Appends open the data file exclusively, require the client's offset to
 * equal that length and cap the total at UploadLength. If the overflow or checksum checks fail,
 * the file is truncated back to its starting offset.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CoreUpload.Configuration;
using CoreUpload.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace CoreUpload.Services;

/// <summary>
/// TUS 1.0 sessions: <c>{id}.bin</c> holds the bytes received so far (its length is the offset),
/// <c>{id}.json</c> the declared length and metadata, both under <c>TempDirectory/tus</c>.
/// </summary>
public class TusStorage
{
    /// <summary>
    /// Thrown by AppendCoreAsync after the data is truncated, so callers can tell a bad checksum
    /// apart from offset and length errors.
    /// </summary>
    public sealed class TusChecksumMismatchException : Exception
    {
        public TusChecksumMismatchException() : base("Upload-Checksum does not match the received data.") { }
    }

    public sealed record TusMeta(long UploadLength, string? FileName, string? ContentType);

    private readonly string _root;

    public TusStorage(IOptions<CoreUploadOptions> options, IHostEnvironment environment)
    {
        _root = Path.Combine(environment.ContentRootPath, options.Value.TempDirectory, "tus");
    }

    private string DataPath(string id) => Path.Combine(_root, id + ".bin");
    private string MetaPath(string id) => Path.Combine(_root, id + ".json");

    public async Task<string> CreateSessionAsync(long uploadLength, string? fileName, string? contentType, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_root);
        // A 32-character hex id, which UploadSessionId.IsValid accepts when it is sent back.
        string id = Guid.NewGuid().ToString("N");
        // An empty data file is created up front, so a new session reports offset 0 instead of -1.
        File.Create(DataPath(id)).Dispose();
        await File.WriteAllTextAsync(MetaPath(id), JsonSerializer.Serialize(new TusMeta(uploadLength, fileName, contentType)), cancellationToken);
        return id;
    }

    public async Task<TusMeta?> GetMetaAsync(string id, CancellationToken cancellationToken)
    {
        // The id is checked against the safe pattern before it becomes part of a path.
        if (!UploadSessionId.IsValid(id) || !File.Exists(MetaPath(id)))
            return null;
        return JsonSerializer.Deserialize<TusMeta>(await File.ReadAllTextAsync(MetaPath(id), cancellationToken));
    }

    /// <summary>
    /// Bytes received so far; -1 when the session is unknown.
    /// </summary>
    public long GetOffset(string id) =>
        UploadSessionId.IsValid(id) && File.Exists(DataPath(id)) ? new FileInfo(DataPath(id)).Length : -1;

    public Task<long> AppendAsync(string id, long offset, Stream body, CancellationToken cancellationToken) =>
        AppendCoreAsync(id, offset, body, null, null, cancellationToken);

    /// <summary>
    /// Appends only when the request's bytes hash to <paramref name="expected"/>; otherwise
    /// nothing of this request is kept.
    /// </summary>
    public Task<long> AppendWithChecksumAsync(string id, long offset, Stream body, string algorithm, byte[] expected, CancellationToken cancellationToken) =>
        AppendCoreAsync(id, offset, body, algorithm, expected, cancellationToken);

    private async Task<long> AppendCoreAsync(string id, long offset, Stream body, string? algorithm, byte[]? expected, CancellationToken cancellationToken)
    {
        // Unknown or invalid ids fail here, before the data file is opened.
        var meta = await GetMetaAsync(id, cancellationToken) ?? throw new InvalidOperationException("Unknown upload.");
        FileStream file;
        try
        {
            // Exclusive, so two PATCH requests of one session cannot interleave.
            file = new FileStream(DataPath(id), FileMode.Open, FileAccess.Write, FileShare.None);
        }
        catch (IOException)
        {
            // Both a concurrent append and a deleted data file surface as IOException, so both map
            // to this single error.
            throw new InvalidOperationException("The upload is busy or gone.");
        }

        await using (file)
        {
            // Appends must start exactly at the current length; for example, a 1000-byte file
            // rejects offset 500 and accepts only offset 1000.
            if (file.Length != offset)
                throw new InvalidOperationException($"Upload-Offset {offset} does not match the current offset {file.Length}.");
            file.Seek(offset, SeekOrigin.Begin);

            using var hash = algorithm is null ? null
                : IncrementalHash.CreateHash(algorithm == "sha1" ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256);
            long written = offset;
            try
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    written += read;
                    // Checked before the write, so no bytes beyond the limit reach disk; with
                    // UploadLength 100, offset 90 and a 20-byte read, written becomes 110, the
                    // call throws and the file is cut back to 90.
                    if (written > meta.UploadLength)
                        throw new InvalidOperationException("The upload exceeds its Upload-Length.");
                    hash?.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                // The comparison takes constant time and runs only after the whole body has been
                // read, so a mismatch discards the entire request.
                if (hash != null && !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected))
                    throw new TusChecksumMismatchException();
            }
            catch (Exception ex) when (ex is InvalidOperationException or TusChecksumMismatchException)
            {
                // Restores the length the request started from; the filter limits this rollback to
                // the length, offset and checksum failures raised above.
                file.SetLength(offset);
                throw;
            }
            // The new offset, which equals the data file's length after this append.
            return written;
        }
    }

    public Stream OpenForRead(string id) => File.OpenRead(DataPath(id));

    /// <summary>
    /// Deletes the session and its bytes.
    /// </summary>
    public void Abort(string id)
    {
        // Invalid ids are ignored; File.Delete does nothing for a file that is already gone.
        if (!UploadSessionId.IsValid(id))
            return;
        File.Delete(DataPath(id));
        File.Delete(MetaPath(id));
    }
}
