/*
 * Static helpers that turn tag helper attribute values into fragments of a JavaScript object
 * literal, and that resolve size limits and delete URLs. Each option method returns either "name:
 * value," with its own trailing comma or an empty string, so callers can place one per template
 * line and an omitted option leaves only a blank line.
 */
using System.Globalization;
using System.Text.Json;

namespace CoreUpload.TagHelpers;

internal static class TagHelperScriptBuilder
{
    public static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// JSON serialization yields a quoted, escaped string literal that can go straight into script.
    /// Null becomes the empty literal "" rather than null.
    /// </summary>
    public static string JsString(string? value) => JsonSerializer.Serialize(value ?? string.Empty);

    /// <summary>
    /// The expression is inserted verbatim and unquoted, so it must already be valid JavaScript,
    /// such as an array literal or a function name. Null or whitespace omits the option.
    /// </summary>
    public static string RawOption(string name, string? rawExpression)
    {
        return string.IsNullOrWhiteSpace(rawExpression) ? string.Empty : $"{name}: {rawExpression},";
    }

    public static string StringOption(string name, string? value)
    {
        return value is null ? string.Empty : $"{name}: {JsString(value)},";
    }

    /// <summary>
    /// False is omitted unless includeWhenFalse is set, which leaves the client default in place.
    /// </summary>
    public static string BoolOption(string name, bool value, bool includeWhenFalse = false)
    {
        if (!includeWhenFalse && !value) return string.Empty;
        return $"{name}: {Bool(value)},";
    }

    public static string IntOption(string name, int? value)
    {
        return value.HasValue ? $"{name}: {value.Value.ToString(CultureInfo.InvariantCulture)}," : string.Empty;
    }

    public static string LongOption(string name, long? value)
    {
        return value.HasValue ? $"{name}: {value.Value.ToString(CultureInfo.InvariantCulture)}," : string.Empty;
    }

    public static string DoubleOption(string name, double? value)
    {
        // Invariant culture keeps the text a valid JavaScript number whatever the server culture,
        // so 1.5 stays 1.5 rather than 1,5.
        return value.HasValue ? $"{name}: {value.Value.ToString(CultureInfo.InvariantCulture)}," : string.Empty;
    }

    /// <summary>
    /// Reads sizes such as "10MB", "1.5 gb" or "500" (plain bytes) with binary multipliers. "1.5MB"
    /// gives 1.5×1048576 = 1572864, and fractions truncate, so "1.1KB" gives 1126. Blank or
    /// unrecognised text such as "500B" returns null, so callers fall back to configured limits.
    /// </summary>
    public static long? ParseSize(string? size)
    {
        if (string.IsNullOrWhiteSpace(size)) return null;
        size = size.Trim().ToUpperInvariant();

        if (size.EndsWith("GB") && double.TryParse(size[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var gb))
            return (long)(gb * 1024 * 1024 * 1024);
        if (size.EndsWith("MB") && double.TryParse(size[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mb))
            return (long)(mb * 1024 * 1024);
        if (size.EndsWith("KB") && double.TryParse(size[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var kb))
            return (long)(kb * 1024);
        if (long.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out var bytes))
            return bytes;

        return null;
    }

    /// <summary>
    /// Replaces a trailing /upload or /upload/multiple with the literal /{fileGuid} placeholder, so
    /// "/api/files/upload/" becomes "/api/files/{fileGuid}". Any other upload URL falls back to the
    /// route prefix.
    /// </summary>
    public static string BuildDeleteUrl(string uploadUrl, string routePrefix)
    {
        var normalized = (uploadUrl ?? string.Empty).TrimEnd('/');
        if (normalized.EndsWith("/upload/multiple", StringComparison.OrdinalIgnoreCase))
            return normalized[..^"/upload/multiple".Length] + "/{fileGuid}";
        if (normalized.EndsWith("/upload", StringComparison.OrdinalIgnoreCase))
            return normalized[..^"/upload".Length] + "/{fileGuid}";
        return routePrefix.TrimEnd('/') + "/{fileGuid}";
    }
}
