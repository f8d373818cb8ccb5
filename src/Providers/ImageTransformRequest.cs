using Microsoft.AspNetCore.Http;

namespace CoreUpload.Providers;

/// <summary>
/// Reads the image-variant parameters of a download request.
/// </summary>
public static class ImageTransformRequest
{
    private static readonly string[] TransformKeys = { "w", "h", "format", "quality" };

    /// <summary>
    /// True when the query asks for a variant (<c>w</c>, <c>h</c>, <c>format</c> or <c>quality</c>).
    /// </summary>
    public static bool HasTransformParams(IQueryCollection query) =>
        TransformKeys.Any(key => !string.IsNullOrEmpty(query[key].FirstOrDefault()));
}
