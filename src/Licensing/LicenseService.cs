// STAND-IN: a licence can only be verified with its issuer's key, which this project does not
// hold. This stand-in refuses every licence, so the tag helpers always show the "Unlicensed"
// notice. No setting, file (CoreUploadOptions.LicenseFile included) or date turns it off.
namespace CoreUpload.Licensing;

public class LicenseService
{
    /// <summary>
    /// Always false: no licence can be verified here.
    /// </summary>
    public bool IsLicensed() => false;
}
