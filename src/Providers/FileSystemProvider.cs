/*
 * Stores each upload as two files in one flat folder: the raw bytes and a JSON copy of the
 * UploadedFileInfo record, both named by the file's Guid. Every lookup other than the hash search
 * builds its path directly from the Guid. The hash search reads every record in the folder. Saving
 * writes the bytes before the record, and deleting removes the record before the bytes, so a
 * record is present only while its data file is complete.
 */
using System.Text.Json;
using CoreUpload.Models;
using Microsoft.Extensions.Hosting;

namespace CoreUpload.Providers;

/// <summary>
/// Built-in storage: each file as <c>{guid}.bin</c> with its record as <c>{guid}.json</c>
/// in the <c>Uploads</c> folder under the app's content root.
/// </summary>
public class FileSystemProvider : IUploaderProvider
{
    private readonly string _root;

    public FileSystemProvider(IHostEnvironment environment)
    {
        _root = Path.Combine(environment.ContentRootPath, "Uploads");
        // The folder is created once, at construction, and the other methods assume it exists.
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so names stay within one folder segment.
    /// </summary>
    private string DataPath(Guid fileGuid) => Path.Combine(_root, fileGuid.ToString("N") + ".bin");
    private string RecordPath(Guid fileGuid) => Path.Combine(_root, fileGuid.ToString("N") + ".json");

    public async Task SaveAsync(UploadedFileInfo file, Stream content, CancellationToken cancellationToken = default)
    {
        // File.Create overwrites any existing data file for the same Guid.
        await using (var data = File.Create(DataPath(file.Guid)))
            await content.CopyToAsync(data, cancellationToken);
        // The record is written last, so a file is only visible once its bytes are complete.
        await File.WriteAllTextAsync(RecordPath(file.Guid), JsonSerializer.Serialize(file), cancellationToken);
    }

    public async Task<UploadedFileInfo?> GetAsync(Guid fileGuid, CancellationToken cancellationToken = default)
    {
        var path = RecordPath(fileGuid);
        // Presence is decided by the record file alone, so a data file without a record is not
        // found here.
        return File.Exists(path) ? await ReadRecordAsync(path, cancellationToken) : null;
    }

    public Task<Stream?> OpenReadAsync(Guid fileGuid, CancellationToken cancellationToken = default)
    {
        var path = DataPath(fileGuid);
        // The caller owns the returned stream and must dispose it; null means no data file exists.
        return Task.FromResult<Stream?>(File.Exists(path) ? File.OpenRead(path) : null);
    }

    public Task DeleteAsync(Guid fileGuid, CancellationToken cancellationToken = default)
    {
        File.Delete(RecordPath(fileGuid));
        File.Delete(DataPath(fileGuid));
        return Task.CompletedTask;
    }

    public async Task<UploadedFileInfo?> FindByHashAsync(string hash, long size, CancellationToken cancellationToken = default)
    {
        // A linear scan that deserializes every record, so the cost grows with the number of
        // stored files; the first match in enumeration order wins.
        foreach (var path in Directory.EnumerateFiles(_root, "*.json"))
        {
            var record = await ReadRecordAsync(path, cancellationToken);
            // Size and hash must both match, and the hex comparison ignores case.
            if (record != null && record.FileSize == size && string.Equals(record.Hash, hash, StringComparison.OrdinalIgnoreCase))
                return record;
        }
        return null;
    }

    private static async Task<UploadedFileInfo?> ReadRecordAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<UploadedFileInfo>(stream, cancellationToken: cancellationToken);
    }
}
