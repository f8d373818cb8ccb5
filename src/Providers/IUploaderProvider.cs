using CoreUpload.Models;

namespace CoreUpload.Providers;

/// <summary>
/// Storage behind the upload service: each file's bytes and its record.
/// </summary>
public interface IUploaderProvider
{
    /// <summary>
    /// Stores <paramref name="content"/> under <c>file.Guid</c> together with its record.
    /// </summary>
    Task SaveAsync(UploadedFileInfo file, Stream content, CancellationToken cancellationToken = default);
    Task<UploadedFileInfo?> GetAsync(Guid fileGuid, CancellationToken cancellationToken = default);
    Task<Stream?> OpenReadAsync(Guid fileGuid, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid fileGuid, CancellationToken cancellationToken = default);
    /// <summary>
    /// A stored file with this SHA-256 (lower-case hex) and size, or null.
    /// </summary>
    Task<UploadedFileInfo?> FindByHashAsync(string hash, long size, CancellationToken cancellationToken = default);
}

/// <summary>
/// Signs and manages multipart uploads for S3-compatible storage.
/// </summary>
public interface IS3Signer
{
    Task<S3CreateResult> CreateMultipartUploadAsync(S3CreateRequest request, CancellationToken cancellationToken = default);
    Task<S3SignResult> SignPartsAsync(S3SignRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// The parts stored so far; null when the upload is unknown.
    /// </summary>
    Task<S3ListPartsResult?> ListPartsAsync(S3ListPartsRequest request, CancellationToken cancellationToken = default);
    Task<S3CompleteResult> CompleteMultipartUploadAsync(S3CompleteRequest request, CancellationToken cancellationToken = default);
    Task AbortMultipartUploadAsync(S3AbortRequest request, CancellationToken cancellationToken = default);
}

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
