/*
 * Renders an attachment-style uploader: a select button, a hidden file input, a file list and a
 * progress bar inside a div. After them comes an inline script that passes the resolved settings
 * to the client library's create function. Process first resolves each setting from the tag's
 * attributes, falling back to configured options, then builds markup and script in one template.
 * The element id built from the tag's unique id links the two, since the script finds its
 * container by that id.
 */
using CoreUpload.Configuration;
using CoreUpload.Licensing;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.Options;
using System.Net;

namespace CoreUpload.TagHelpers;

/// <summary>
/// &lt;upload-attachments /&gt; Inline file attachment in a form field.
/// </summary>
[HtmlTargetElement("upload-attachments")]
public class UploadAttachmentsTagHelper : TagHelper
{
    /// <summary>
    /// Read once from IOptions at construction. It supplies the route prefix and the default
    /// extensions, MIME types and size limit.
    /// </summary>
    private readonly CoreUploadOptions _options;
    private readonly LicenseService _licenseService;

    public UploadAttachmentsTagHelper(
        IOptions<CoreUploadOptions> options,
        LicenseService licenseService)
    {
        _options = options.Value;
        _licenseService = licenseService;
    }

    [HtmlAttributeName("asp-extensions")]
    public string? Extensions { get; set; }

    [HtmlAttributeName("asp-mime-types")]
    public string? MimeTypes { get; set; }

    [HtmlAttributeName("asp-max-size")]
    public string? MaxSize { get; set; }

    /// <summary>
    /// Passed straight to the script as maxFiles. Without the attribute the value is 10.
    /// </summary>
    [HtmlAttributeName("asp-max-files")]
    public int MaxFiles { get; set; } = 10;

    [HtmlAttributeName("asp-upload-url")]
    public string? UploadUrl { get; set; }

    [HtmlAttributeName("asp-delete-url")]
    public string? DeleteUrl { get; set; }

    [HtmlAttributeName("asp-button-class")]
    public string? ButtonClass { get; set; }

    [HtmlAttributeName("asp-button-text")]
    public string ButtonText { get; set; } = "Attach Files";

    /// <summary>
    /// Used only as the select button's aria-label when ButtonText is blank, so a button with no
    /// text still has an accessible name.
    /// </summary>
    [HtmlAttributeName("asp-button-label")]
    public string SelectButtonLabel { get; set; } = "Attach files";

    /// <summary>
    /// When set, the built-in header is hidden and this value goes to the script as browseButton,
    /// so another element opens the file picker.
    /// </summary>
    [HtmlAttributeName("asp-browse-button")]
    public string? BrowseButton { get; set; }

    [HtmlAttributeName("asp-hidden-input-id")]
    public string? HiddenInputId { get; set; }

    [HtmlAttributeName("asp-show-size")]
    public bool ShowSize { get; set; } = true;

    [HtmlAttributeName("asp-removable")]
    public bool Removable { get; set; } = true;

    /// <summary>
    /// A raw JavaScript expression, such as a JSON array, inserted unquoted into the script.
    /// </summary>
    [HtmlAttributeName("asp-preloaded-files")]
    public string? PreloadedFiles { get; set; }

    [HtmlAttributeName("asp-directory")]
    public bool DirectorySelection { get; set; }

    [HtmlAttributeName("asp-with-credentials")]
    public bool WithCredentials { get; set; }

    [HtmlAttributeName("asp-on-change")]
    public string? OnChange { get; set; }

    public override void Process(TagHelperContext context, TagHelperOutput output)
    {
        var uid = context.UniqueId;
        var routePrefix = _options.RoutePrefix.TrimEnd('/');
        // Without explicit URLs, a prefix of "/files/" gives "/files/upload" and, through
        // BuildDeleteUrl, "/files/{fileGuid}".
        var uploadUrl = UploadUrl ?? $"{routePrefix}/upload";
        var deleteUrl = DeleteUrl ?? TagHelperScriptBuilder.BuildDeleteUrl(uploadUrl, routePrefix);
        // An attribute value, even an empty one, wins over configuration. Otherwise configured
        // lists are comma-joined, e.g. ".pdf,.docx", and an empty list yields an empty string.
        var extensions = Extensions ?? (_options.AllowedExtensions.Length > 0 ? string.Join(",", _options.AllowedExtensions) : string.Empty);
        var mimeTypes = MimeTypes ?? (_options.AllowedMimeTypes.Length > 0 ? string.Join(",", _options.AllowedMimeTypes) : string.Empty);
        // A missing or unparseable size falls back to the configured byte limit.
        var maxSize = TagHelperScriptBuilder.ParseSize(MaxSize) ?? _options.MaxFileSizeBytes;
        // Unlicensed installs get a notice appended below the control.
        var licenseMsg = _licenseService.IsLicensed() ? "" : "<div style=\"font-size:11px;color:#999;margin-top:4px;\">Unlicensed - <a href=\"https://licensing.example/Order\" target=\"_blank\" style=\"color:#0891b2;\">Purchase a license</a></div>";
        // Only the header's style changes, so the button and input stay in the DOM for the script
        // to find.
        var browseMarkup = string.IsNullOrWhiteSpace(BrowseButton) ? string.Empty : " style=\"display:none\"";
        var selectLabel = string.IsNullOrWhiteSpace(ButtonText) ? $" aria-label=\"{WebUtility.HtmlEncode(SelectButtonLabel)}\"" : string.Empty;

        output.TagName = "div";
        // SetAttribute replaces any class written on the tag, unlike the drop zone, which merges
        // classes.
        output.Attributes.SetAttribute("class", "cu-attachments");
        // context.UniqueId differs per tag helper instance, so several controls on a page get
        // distinct ids, and the script relies on this id to find its container.
        output.Attributes.SetAttribute("id", $"cu-att-{uid}");

        // Doubled braces in the interpolated verbatim string emit literal JavaScript braces. Each
        // optional line brings its own trailing comma, and the last fixed entry ends with a comma
        // too, so any mix of present and omitted options still forms a valid object literal. The
        // closing checks run init at once if the library global exists. Otherwise they wait for
        // DOMContentLoaded or, once parsing is done, for window load, giving a later-loaded
        // library script time to define it.
        output.Content.SetHtmlContent($@"
<div class=""cu-attachments-header""{browseMarkup}>
    <button type=""button"" class=""cu-select-btn""{selectLabel}>{WebUtility.HtmlEncode(ButtonText)}</button>
    <input type=""file"" class=""cu-file-input"" multiple style=""display:none"" />
    <span class=""cu-attachments-count""></span>
</div>
<div class=""cu-attachments-list""></div>
<div class=""cu-progress"" style=""display:none""><div class=""cu-progress-bar""><div class=""cu-progress-fill""></div></div><div class=""cu-progress-text""></div></div>
{licenseMsg}
<script>
(function() {{
    function init() {{
        CoreUpload.create(document.getElementById('cu-att-{uid}'), {{
        uploadUrl: {TagHelperScriptBuilder.JsString(uploadUrl)},
        deleteUrl: {TagHelperScriptBuilder.JsString(deleteUrl)},
        multiple: true,
        autoUpload: true,
        maxFiles: {MaxFiles},
        allowedExtensions: {TagHelperScriptBuilder.JsString(extensions)},
        allowedMimeTypes: {TagHelperScriptBuilder.JsString(mimeTypes)},
        maxFileSize: {maxSize},
        attachmentMode: true,
        showFileSize: {TagHelperScriptBuilder.Bool(ShowSize)},
        removable: {TagHelperScriptBuilder.Bool(Removable)},
        buttonText: {TagHelperScriptBuilder.JsString(ButtonText)},
        {TagHelperScriptBuilder.StringOption("buttonClass", ButtonClass)}
        {TagHelperScriptBuilder.StringOption("browseButton", BrowseButton)}
        {TagHelperScriptBuilder.StringOption("hiddenFieldId", HiddenInputId)}
        {TagHelperScriptBuilder.RawOption("preloadedFiles", PreloadedFiles)}
        {TagHelperScriptBuilder.BoolOption("webkitdirectory", DirectorySelection, includeWhenFalse: false)}
        {TagHelperScriptBuilder.BoolOption("withCredentials", WithCredentials, includeWhenFalse: false)}
        {TagHelperScriptBuilder.RawOption("onChange", OnChange)}
        }});
    }}
    if (typeof CoreUpload !== 'undefined') {{ init(); }}
    else if (document.readyState === 'loading') {{ document.addEventListener('DOMContentLoaded', init); }}
    else {{ window.addEventListener('load', init); }}
}})();
</script>");
    }
}
