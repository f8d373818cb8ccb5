namespace CoreUpload.Security;

/// <summary>Actions a signed file URL can authorise.</summary>
public enum UploadFileAction
{
    /// <summary>
    /// Signed URL actions.
    /// </summary>
    Info,
    Download,
    Delete,
}
