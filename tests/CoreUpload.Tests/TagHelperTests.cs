/*
 * Renders the drop zone and attachments tag helpers, built from the app's services, and checks the
 * script options they emit against a RoutePrefix of /files/.
 */
using CoreUpload.TagHelpers;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Extensions.DependencyInjection;

namespace CoreUpload.Tests;

public class TagHelperTests
{
    static string Render(TagHelper helper)
    {
        // The unique id u1 is what the drop zone puts in its element id, cu-dz-u1.
        var context = new TagHelperContext(new TagHelperAttributeList(), new Dictionary<object, object>(), "u1");
        var output = new TagHelperOutput("x", new TagHelperAttributeList(), (_, _) => Task.FromResult<TagHelperContent>(new DefaultTagHelperContent()));
        helper.Process(context, output);
        return output.Content.GetContent();
    }

    [Fact]
    public void Tag_helpers_render_the_resolved_options_and_the_unlicensed_notice()
    {
        using var app = ExampleApp.Create(null, "RoutePrefix=/files/");
        var dropZone = ActivatorUtilities.CreateInstance<UploadDropZoneTagHelper>(app.Services);
        dropZone.MaxSize = "2MB";
        var attachments = ActivatorUtilities.CreateInstance<UploadAttachmentsTagHelper>(app.Services);
        attachments.UploadUrl = "/custom/upload/multiple";

        string zone = Render(dropZone), field = Render(attachments);

        Assert.Contains("CoreUpload.create(document.getElementById('cu-dz-u1')", zone);
        // The trailing slash of /files/ is not doubled when routes are joined.
        Assert.Contains("uploadUrl: \"/files/upload\"", zone);
        Assert.Contains("deleteUrl: \"/files/{fileGuid}\"", zone);
        // 2MB parses as 2 × 1024 × 1024 = 2097152 bytes.
        Assert.Contains("maxFileSize: 2097152", zone);
        // The delete URL is derived from the custom upload URL by replacing its upload/multiple
        // tail with {fileGuid}.
        Assert.Contains("deleteUrl: \"/custom/{fileGuid}\"", field);
        Assert.Contains("Unlicensed", zone);
        Assert.Contains("Unlicensed", field);
    }
}
