using Microsoft.AspNetCore.Http;

namespace CoreUpload.Security;

/// <summary>
/// Optional gate registered by the host app; without one every request is allowed.
/// </summary>
public interface IUploadAuthorizationHandler
{
    /// <summary>
    /// May the caller perform <paramref name="action"/> on the stored file?
    /// </summary>
    ValueTask<bool> AuthorizeAsync(HttpContext context, Guid fileGuid, UploadFileAction action, CancellationToken cancellationToken);

    /// <summary>
    /// May the caller use a cloud-adapter operation such as <c>s3/sign</c>?
    /// </summary>
    ValueTask<bool> AuthorizeSigningAsync(HttpContext context, string operation, CancellationToken cancellationToken);
}
