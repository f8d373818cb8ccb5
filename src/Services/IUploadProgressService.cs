/*
 * Tracks progress by upload id: Update hands a record to a delegate to change, and Get may return
 * null.
 */
using CoreUpload.Models;

namespace CoreUpload.Services;

public interface IUploadProgressService
{
    void Update(string uploadId, Action<UploadProgressInfo> updater);
    UploadProgressInfo? Get(string uploadId);
    void Remove(string uploadId);
}
