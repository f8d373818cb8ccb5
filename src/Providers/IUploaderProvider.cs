using CoreUpload.Models;

namespace CoreUpload.Providers;

/// <summary>
/// Signs and manages multipart uploads for Azure storage.
/// </summary>
public interface IAzureSigner
{
    /// <summary>
    /// Starts an upload and returns what the client needs to send parts.
    /// </summary>
    Task<AzureCreateResult> CreateUploadAsync(AzureCreateRequest request, CancellationToken cancellationToken = default);
    Task<AzureCompleteResult> CompleteUploadAsync(AzureCompleteRequest request, CancellationToken cancellationToken = default);
    Task AbortUploadAsync(AzureAbortRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Signs and manages resumable uploads for Google Cloud Storage.
/// </summary>
public interface IGcsSigner
{
    Task<GcsCreateResult> CreateUploadAsync(GcsCreateRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Produces the signed request for one chunk.
    /// </summary>
    Task<GcsSignResult> SignChunkAsync(GcsSignRequest request, CancellationToken cancellationToken = default);
    Task<GcsCompleteResult> CompleteUploadAsync(GcsCompleteRequest request, CancellationToken cancellationToken = default);
    Task AbortUploadAsync(GcsAbortRequest request, CancellationToken cancellationToken = default);
}
