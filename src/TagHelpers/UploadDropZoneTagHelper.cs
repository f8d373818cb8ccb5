/*
 * Renders a standalone drag-and-drop zone: an icon, prompt text, an optional upload button, a
 * hidden file input, an optional progress bar and a queue list. These are followed by an inline
 * script that calls the client library's create function with dropZoneMode set. Process resolves
 * URLs, file filters and the size limit the same way as the attachment helper, falling back to
 * configured options, then emits markup and script in a single template. The container id derived
 * from the tag's unique id ties the script to its markup, and classes written on the tag are kept
 * alongside the framework class.
 */
using CoreUpload.Configuration;
using CoreUpload.Licensing;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;
using System.Net;

namespace CoreUpload.TagHelpers;

/// <summary>
/// &lt;upload-dropzone /&gt; Standalone drag-and-drop zone that can be placed anywhere on the page.
/// </summary>
[HtmlTargetElement("upload-dropzone")]
public class UploadDropZoneTagHelper : TagHelper
{
    /// <summary>
    /// Options value captured at construction. It is the source of the route prefix, the default
    /// filters and the size limit.
    /// </summary>
    private readonly CoreUploadOptions _options;
    private readonly LicenseService _licenseService;

    public UploadDropZoneTagHelper(
        IOptions<CoreUploadOptions> options,
        LicenseService licenseService)
    {
        _options = options.Value;
        _licenseService = licenseService;
    }

    [HtmlAttributeName("asp-uploader-id")]
    public string? UploaderId { get; set; }

    [HtmlAttributeName("asp-upload-url")]
    public string? UploadUrl { get; set; }

    [HtmlAttributeName("asp-delete-url")]
    public string? DeleteUrl { get; set; }

    [HtmlAttributeName("asp-hidden-input-id")]
    public string? HiddenInputId { get; set; }

    /// <summary>
    /// A raw JavaScript expression inserted unquoted, so it must already be valid script.
    /// </summary>
    [HtmlAttributeName("asp-preloaded-files")]
    public string? PreloadedFiles { get; set; }

    [HtmlAttributeName("asp-directory")]
    public bool DirectorySelection { get; set; }

    [HtmlAttributeName("asp-extensions")]
    public string? Extensions { get; set; }

    [HtmlAttributeName("asp-mime-types")]
    public string? MimeTypes { get; set; }

    [HtmlAttributeName("asp-max-size")]
    public string? MaxSize { get; set; }

    [HtmlAttributeName("asp-with-credentials")]
    public bool WithCredentials { get; set; }

    /// <summary>
    /// Passed as dropOverlay only when true. DropOverlayText is passed whenever it is non-null,
    /// even if the overlay is off.
    /// </summary>
    [HtmlAttributeName("asp-drop-overlay")]
    public bool DropOverlay { get; set; }

    [HtmlAttributeName("asp-drop-overlay-text")]
    public string? DropOverlayText { get; set; }

    [HtmlAttributeName("asp-text")]
    public string DropText { get; set; } = "Drag & drop files here or click to browse";

    /// <summary>
    /// Controls the script's multiple option and, together with DirectorySelection, the input's
    /// multiple attribute.
    /// </summary>
    [HtmlAttributeName("asp-multiple")]
    public bool Multiple { get; set; } = true;

    /// <summary>
    /// When false, the zone gets an upload button labelled with UploadButtonText, and the script is
    /// told not to upload on selection.
    /// </summary>
    [HtmlAttributeName("asp-auto-upload")]
    public bool AutoUpload { get; set; } = true;

    [HtmlAttributeName("asp-upload-button-text")]
    public string UploadButtonText { get; set; } = "Upload";

    /// <summary>
    /// False drops the progress bar markup entirely rather than hiding it.
    /// </summary>
    [HtmlAttributeName("asp-progress")]
    public bool Progress { get; set; } = true;

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        var uid = context.UniqueId;
        var routePrefix = _options.RoutePrefix.TrimEnd('/');
        var uploadUrl = UploadUrl ?? $"{routePrefix}/upload";
        // For example, an upload URL of "/api/upload/multiple" yields the delete URL
        // "/api/{fileGuid}".
        var deleteUrl = DeleteUrl ?? TagHelperScriptBuilder.BuildDeleteUrl(uploadUrl, routePrefix);
        // An explicit attribute, even an empty one, overrides the configured lists.
        var extensions = Extensions ?? (_options.AllowedExtensions.Length > 0 ? string.Join(",", _options.AllowedExtensions) : string.Empty);
        var mimeTypes = MimeTypes ?? (_options.AllowedMimeTypes.Length > 0 ? string.Join(",", _options.AllowedMimeTypes) : string.Empty);
        // Sizes such as "25MB" become bytes, and missing or unreadable values use the configured
        // limit.
        var maxSize = TagHelperScriptBuilder.ParseSize(MaxSize) ?? _options.MaxFileSizeBytes;
        var licenseMsg = _licenseService.IsLicensed() ? "" : "<div style=\"font-size:11px;color:#999;margin-top:4px;\">Unlicensed - <a href=\"https://licensing.example/Order\" target=\"_blank\" style=\"color:#0891b2;\">Purchase a license</a></div>";
        // HTML-encoding keeps the button text from breaking the surrounding markup.
        var uploadBtn = AutoUpload ? "" : "<button type=\"button\" class=\"cu-upload-btn\">" + WebUtility.HtmlEncode(UploadButtonText) + "</button>";

        output.TagName = "div";
        // Merged so that a class written on the tag, like "my-zone", becomes "my-zone
        // cu-dropzone-standalone" instead of being replaced.
        output.Attributes.SetAttribute("class", MergeCssClass(output, "cu-dropzone-standalone"));
        // Unique per instance. The script's getElementById call uses this id, so several zones can
        // share a page.
        output.Attributes.SetAttribute("id", $"cu-dz-{uid}");

        // Directory selection turns the input's multiple attribute on even when Multiple is false,
        // while the script's multiple option follows Multiple alone. Each optional option line
        // emits its own trailing comma, which the object literal tolerates. The init checks defer
        // creation until the library global is available or the page has loaded.
        output.Content.SetHtmlContent($@"
<div class=""cu-dropzone-content"">
    <div class=""cu-dropzone-icon"">
        <svg width=""48"" height=""48"" viewBox=""0 0 24 24"" fill=""none"" stroke=""currentColor"" stroke-width=""1.5"">
            <path d=""M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4""/><polyline points=""17 8 12 3 7 8""/><line x1=""12"" y1=""3"" x2=""12"" y2=""15""/>
        </svg>
    </div>
    <div class=""cu-dropzone-text"">{WebUtility.HtmlEncode(DropText)}</div>
    {uploadBtn}
    <input type=""file"" class=""cu-file-input"" {(Multiple || DirectorySelection ? "multiple" : "")} style=""display:none"" />
</div>
{(Progress ? "<div class=\"cu-progress\" style=\"display:none\"><div class=\"cu-progress-bar\"><div class=\"cu-progress-fill\"></div></div><div class=\"cu-progress-text\"></div></div>" : "")}
<div class=""cu-queue""></div>
{licenseMsg}
<script>
(function() {{
    function init() {{
        CoreUpload.create(document.getElementById('cu-dz-{uid}'), {{
            uploadUrl: {TagHelperScriptBuilder.JsString(uploadUrl)},
            deleteUrl: {TagHelperScriptBuilder.JsString(deleteUrl)},
            multiple: {TagHelperScriptBuilder.Bool(Multiple)},
            dropZoneMode: true,
            autoUpload: {TagHelperScriptBuilder.Bool(AutoUpload)},
            allowedExtensions: {TagHelperScriptBuilder.JsString(extensions)},
            allowedMimeTypes: {TagHelperScriptBuilder.JsString(mimeTypes)},
            maxFileSize: {maxSize},
            {TagHelperScriptBuilder.StringOption("hiddenFieldId", HiddenInputId)}
            {TagHelperScriptBuilder.RawOption("preloadedFiles", PreloadedFiles)}
            {TagHelperScriptBuilder.BoolOption("webkitdirectory", DirectorySelection, includeWhenFalse: false)}
            {TagHelperScriptBuilder.BoolOption("withCredentials", WithCredentials, includeWhenFalse: false)}
            {TagHelperScriptBuilder.BoolOption("dropOverlay", DropOverlay, includeWhenFalse: false)}
            {TagHelperScriptBuilder.StringOption("dropOverlayText", DropOverlayText)}
        }});
    }}
    if (typeof CoreUpload !== 'undefined') {{ init(); }}
    else if (document.readyState === 'loading') {{ document.addEventListener('DOMContentLoaded', init); }}
    else {{ window.addEventListener('load', init); }}
}})();
</script>");
    }

    /// <summary>
    /// Reads the class attribute already on the output, trims it and appends the framework class. A
    /// missing, empty or whitespace-only class yields just the framework class.
    /// </summary>
    private static string MergeCssClass(TagHelperOutput output, string frameworkClass)
    {
        var existing = output.Attributes["class"]?.Value?.ToString();
        return string.IsNullOrWhiteSpace(existing)
            ? frameworkClass
            : $"{existing.Trim()} {frameworkClass}";
    }
}
