/*
 * Tracks upload progress in memory, keyed by upload id and shared across requests. Update creates
 * the entry on first use and runs the caller's mutation under a lock on that entry. Remove forgets
 * the entry. Get returns the shared instance itself, not a copy.
 */
using System.Collections.Concurrent;
using CoreUpload.Models;

namespace CoreUpload.Services;

/// <summary>
/// In-memory progress per upload id, shared by all requests.
/// </summary>
public class UploadProgressService : IUploadProgressService
{
    private readonly ConcurrentDictionary<string, UploadProgressInfo> _entries = new();

    public void Update(string uploadId, Action<UploadProgressInfo> updater)
    {
        var info = _entries.GetOrAdd(uploadId, _ => new UploadProgressInfo());
        // Locking the entry serializes updaters for one id, while other ids proceed independently.
        lock (info)
            updater(info);
    }

    public UploadProgressInfo? Get(string uploadId) => _entries.TryGetValue(uploadId, out var info) ? info : null;

    public void Remove(string uploadId) => _entries.TryRemove(uploadId, out _);
}
