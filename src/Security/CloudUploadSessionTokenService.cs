using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace CoreUpload.Security;

/// <summary>
/// The ids a cloud upload was created with, as carried by its session token.
/// </summary>
public sealed record CloudUploadSession(string UploadId, string Key, long DeclaredSize);

/// <summary>
/// Issues and checks the <c>X-Upload-Session</c> token that binds later cloud-adapter calls
/// to the upload their create call started.
/// </summary>
public class CloudUploadSessionTokenService
{
    private readonly IDataProtector _protector;

    public CloudUploadSessionTokenService(IDataProtectionProvider provider)
    {
        _protector = provider.CreateProtector("CoreUpload.CloudUploadSession");
    }

    public string Issue(string uploadId, string key, long declaredSize) =>
        _protector.Protect(JsonSerializer.Serialize(new CloudUploadSession(uploadId, key, declaredSize)));

    /// <summary>
    /// The session, or null for a missing, tampered or foreign token.
    /// </summary>
    public CloudUploadSession? Validate(string? token)
    {
        if (string.IsNullOrEmpty(token))
            return null;
        try
        {
            return JsonSerializer.Deserialize<CloudUploadSession>(_protector.Unprotect(token));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
        {
            return null;
        }
    }
}
