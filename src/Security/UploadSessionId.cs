using System.Text.RegularExpressions;

namespace CoreUpload.Security;

/// <summary>
/// A client-chosen upload id is used as a file name, so only a safe form is accepted.
/// </summary>
public static partial class UploadSessionId
{
    [GeneratedRegex("^[A-Za-z0-9_-]{1,128}\\z")]
    private static partial Regex SafeId();

    public static bool IsValid(string uploadId) => SafeId().IsMatch(uploadId);
}
