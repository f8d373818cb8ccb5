using Microsoft.AspNetCore.Http;

namespace CoreUpload.Providers;

/// <summary>
/// Server-side image variant pipeline.
/// </summary>
public interface IImageTransformer
{
    /// <summary>
    /// Resize / re-encode <paramref name="source"/> according to the
    /// query parameters. Returns the transformed bytes plus the
    /// resulting MIME type.
    /// </summary>
    Task<(byte[] Bytes, string ContentType)> TransformAsync(
        System.IO.Stream source,
        IQueryCollection query,
        string sourceContentType);
}
