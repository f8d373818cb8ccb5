/*
 * Unlicensed comes first, so it is this enum's default value.
 */
namespace CoreUpload.Licensing;

public enum LicenseEdition
{
    Unlicensed,
    Trial,
    Domain,
    Ip,
    Developer,
    Enterprise,
}
