/*
 * Holds server-side upload settings with their defaults. AddCoreUpload registers it through
 * services.Configure, applying the caller's delegate, or an empty one when none is given, so these
 * defaults stand.
 */
namespace CoreUpload.Configuration;

public class CoreUploadOptions
{
    public string TempDirectory { get; set; } = "UploaderTemp";
    /// <summary>
    /// Defaults to -1 rather than zero, as MaxFilesPerUpload does.
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = -1;
    public string[] AllowedExtensions { get; set; } = Array.Empty<string>();
    public string[] AllowedMimeTypes { get; set; } = Array.Empty<string>();
    public int MaxFilesPerUpload { get; set; } = -1;
    /// <summary>
    /// 5 * 1024 * 1024 gives 5,242,880 bytes.
    /// </summary>
    public int ChunkSizeBytes { get; set; } = 5 * 1024 * 1024; // 5 MB
    public bool EnableResume { get; set; } = true;
    public bool EnableAntiforgery { get; set; }
    public TimeSpan TempFileExpiry { get; set; } = TimeSpan.FromHours(1);
    public string RoutePrefix { get; set; } = "/api/upload";
    public bool EnableInstantUpload { get; set; }
    public string? LicenseFile { get; set; }
    public bool VerboseErrors { get; set; }

    /// <summary>
    /// When true, cloud-adapter calls must carry a signed session token.
    /// Default <c>false</c>.
    /// </summary>
    public bool RequireSignedCloudSessions { get; set; }
}
