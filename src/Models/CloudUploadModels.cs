/*
 * Request and result shapes for three direct-to-cloud upload flows: S3 multipart (create, sign,
 * list parts, complete, abort), Azure Blob block lists (create, complete, abort) and Google Cloud
 * Storage resumable sessions (create, sign, complete, abort). Each create request inherits the
 * file name, size and content type from CloudCreateRequest. Each create result returns the ids
 * that later requests of the same flow must send back. The three complete results share
 * CloudCompleteResult and add nothing to it.
 */
namespace CoreUpload.Models;

/// <summary>
/// The file a cloud upload is created for; validated before the signer is called.
/// </summary>
public class CloudCreateRequest
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// The size as declared by the client at create time, before any bytes are sent.
    /// </summary>
    public long FileSize { get; set; }
    public string? ContentType { get; set; }
}

// ===== S3 multipart =====

public class S3CreateRequest : CloudCreateRequest { }

/// <summary>
/// UploadId and Key together name one multipart upload; the sign, list-parts, complete and abort
/// requests each carry both back.
/// </summary>
public class S3CreateResult
{
    public string UploadId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}

public class S3SignRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// The parts to presign; S3SignResult.Urls is keyed by these same numbers.
    /// </summary>
    public int[]? PartNumbers { get; set; }
}

public class S3SignResult
{
    /// <summary>
    /// Presigned URL per part number.
    /// </summary>
    public Dictionary<int, string> Urls { get; set; } = new();
}

public class S3ListPartsRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}

public class S3ListPartsResult
{
    public List<S3Part> Parts { get; set; } = new();
}

/// <summary>
/// One uploaded part: listed by the signer, sent back by the client on complete.
/// </summary>
public class S3Part
{
    public int PartNumber { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Compared between list-parts answers and complete requests; S3ETag.Normalize trims whitespace
    /// and quotes so both sides use one form.
    /// </summary>
    public string ETag { get; set; } = string.Empty;
}

public class S3CompleteRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a complete request can arrive without any part list.
    /// </summary>
    public List<S3Part>? Parts { get; set; }
}

public class S3AbortRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
}

// ===== Azure Blob block list =====

public class AzureCreateRequest : CloudCreateRequest { }

/// <summary>
/// Later Azure requests carry only UploadId, unlike S3 and GCS, which also send back their key or
/// object name.
/// </summary>
public class AzureCreateResult
{
    public string UploadId { get; set; } = string.Empty;
    public string BlobUrl { get; set; } = string.Empty;
    public string BlockIdPrefix { get; set; } = string.Empty;
}

public class AzureCompleteRequest
{
    public string UploadId { get; set; } = string.Empty;
}

public class AzureAbortRequest
{
    public string UploadId { get; set; } = string.Empty;
}

// ===== Google Cloud Storage resumable =====

public class GcsCreateRequest : CloudCreateRequest { }

public class GcsCreateResult
{
    public string UploadId { get; set; } = string.Empty;
    public string SessionUri { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
}

public class GcsSignRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
    /// <summary>
    /// Optional here, although GcsCreateResult always includes a SessionUri.
    /// </summary>
    public string? SessionUri { get; set; }
}

public class GcsSignResult
{
    public string Url { get; set; } = string.Empty;
}

public class GcsCompleteRequest
{
    public string UploadId { get; set; } = string.Empty;
    public string ObjectName { get; set; } = string.Empty;
}

public class GcsAbortRequest
{
    public string UploadId { get; set; } = string.Empty;
}

/// <summary>
/// What a cloud signer reports once the object is assembled.
/// </summary>
public class CloudCompleteResult
{
    public Guid FileGuid { get; set; }
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    /// <summary>
    /// Nullable, so a signer may report a completed object without a location.
    /// </summary>
    public string? Location { get; set; }
}

public class S3CompleteResult : CloudCompleteResult { }

public class AzureCompleteResult : CloudCompleteResult { }

public class GcsCompleteResult : CloudCompleteResult { }
