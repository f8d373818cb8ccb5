/*
 * Calls the example app's upload HTTP API directly. It covers single and multiple uploads with
 * their size, extension and MIME checks, chunked upload with status and progress, info, download
 * and delete, and the hash lookup behind instant upload. Form builds multipart bodies, and Upload
 * posts one file and reads the UploadResult whatever the status. Each test creates its own app
 * with the settings it needs.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CoreUpload.Models;

namespace CoreUpload.Tests;

public class UploadEndpointTests
{
    const string Api = "/api/upload";

    static MultipartFormDataContent Form(params (string Name, string Body, string Type)[] files)
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, body, type) in files)
        {
            var part = new StringContent(body);
            part.Headers.ContentType = new MediaTypeHeaderValue(type);
            // form.Count() is the number of parts added so far, so fields are named file0, file1
            // and so on.
            form.Add(part, "file" + form.Count(), name);
        }
        return form;
    }

    static async Task<UploadResult> Upload(HttpClient client, string name, string body, string type = "text/plain")
    {
        var response = await client.PostAsync($"{Api}/upload", Form((name, body, type)));
        return (await response.Content.ReadFromJsonAsync<UploadResult>())!;
    }

    [Fact]
    public async Task Upload_stores_the_file_with_its_sanitized_relative_path()
    {
        using var app = ExampleApp.Create();
        var client = app.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Api}/upload") { Content = Form(("a.txt", "hello", "text/plain")) };
        // The path mixes .., a drive, backslashes and a . segment, and the server keeps only
        // docs/a.txt.
        request.Headers.Add("X-Upload-Relative-Path", Uri.EscapeDataString(@"..\C:\docs/./a.txt"));

        var result = (await (await client.SendAsync(request)).Content.ReadFromJsonAsync<UploadResult>())!;
        var info = await client.GetFromJsonAsync<JsonElement>($"{Api}/{result.FileGuid}/info");

        Assert.True(result.Success);
        Assert.Equal(("a.txt", 5L), (result.FileName, result.FileSize));
        Assert.Equal("docs/a.txt", info.GetProperty("relativePath").GetString());
        // A form with no file part answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync($"{Api}/upload", new MultipartFormDataContent { { new StringContent("x"), "field" } })).StatusCode);
    }

    [Fact]
    public async Task Upload_and_validate_refuse_by_size_extension_and_mime_type()
    {
        using var app = ExampleApp.Create(null, "MaxFileSizeBytes=10", "AllowedExtensions:0=txt", "AllowedMimeTypes:0=text/*");
        var client = app.CreateClient();

        // The body is 11 bytes against a limit of 10.
        Assert.Contains("maximum size", (await Upload(client, "big.txt", "12345678901")).ErrorMessage);
        Assert.Contains("'.exe' is not allowed", (await Upload(client, "a.exe", "x")).ErrorMessage);
        Assert.Contains("'image/png' is not allowed", (await Upload(client, "a.txt", "x", "image/png")).ErrorMessage);
        Assert.True((await Upload(client, "ok.txt", "x")).Success);

        // Validate sends only the name and size headers, with no body, so a file is checked before
        // upload.
        async Task<JsonElement> Validate(string name, string size)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Api}/validate");
            request.Headers.Add("X-File-Name", name);
            request.Headers.Add("X-File-Size", size);
            return await (await client.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>();
        }
        // A size equal to the limit, 10, is valid; 11 is not.
        Assert.True((await Validate("a.txt", "10")).GetProperty("valid").GetBoolean());
        Assert.Contains("maximum size", (await Validate("a.txt", "11")).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Multiple_upload_stores_each_file_and_refuses_too_many()
    {
        using var app = ExampleApp.Create(null, "MaxFilesPerUpload=2");
        var client = app.CreateClient();

        var ok = await client.PostAsync($"{Api}/upload/multiple", Form(("a.txt", "a", "text/plain"), ("b.txt", "bb", "text/plain")));
        var results = (await ok.Content.ReadFromJsonAsync<UploadResult[]>())!;
        // Three files against MaxFilesPerUpload=2 make the whole request answer 400.
        var tooMany = await client.PostAsync($"{Api}/upload/multiple", Form(("a.txt", "a", "text/plain"), ("b.txt", "b", "text/plain"), ("c.txt", "c", "text/plain")));

        Assert.Equal(new[] { "a.txt", "b.txt" }, results.Where(r => r.Success).Select(r => r.FileName));
        Assert.Equal(HttpStatusCode.BadRequest, tooMany.StatusCode);
    }

    [Fact]
    public async Task Chunked_upload_lists_parts_tracks_progress_and_joins_them_in_order()
    {
        using var app = ExampleApp.Create();
        var client = app.CreateClient();
        async Task Chunk(int index, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, $"{Api}/chunk") { Content = new StringContent(body) };
            // Every chunk shares upload id up-1 and declares 3 chunks of a 10-byte file, that is 4
            // + 4 + 2 bytes.
            foreach (var (k, v) in new[] { ("X-Upload-Id", "up-1"), ("X-Chunk-Index", $"{index}"), ("X-Chunk-Count", "3"), ("X-File-Name", "c.txt"), ("X-File-Size", "10") })
                request.Headers.Add(k, v);
            Assert.True((await (await client.SendAsync(request)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        }
        Task<HttpResponseMessage> Complete() =>
            client.PostAsJsonAsync($"{Api}/chunk/complete", new { uploadId = "up-1", fileName = "c.txt", totalChunks = 3 });

        // Chunks go up out of order, 2 before 0, to show the server orders parts by index.
        await Chunk(2, "CC");
        await Chunk(0, "AAAA");
        var status = await client.GetStringAsync($"{Api}/chunk/status?uploadId=up-1");
        var progress = await client.GetFromJsonAsync<UploadProgressInfo>($"{Api}/progress/up-1");
        // Complete is tried while chunk 1 is missing and must answer 400.
        var incomplete = await Complete();
        await Chunk(1, "BBBB");
        var done = (await (await Complete()).Content.ReadFromJsonAsync<UploadResult>())!;

        // Status lists received parts sorted by number with their sizes, and progress counts 2 of
        // 3 chunks and 4 + 2 = 6 of 10 bytes.
        Assert.Equal("""{"found":true,"parts":[{"partNumber":0,"size":4},{"partNumber":2,"size":2}]}""", status);
        Assert.Equal((2, 6L, 3, 10L), (progress!.ChunksReceived, progress.BytesReceived, progress.TotalChunks, progress.TotalBytes));
        Assert.Equal(HttpStatusCode.BadRequest, incomplete.StatusCode);
        Assert.Equal("AAAABBBBCC", await client.GetStringAsync($"{Api}/{done.FileGuid}/download"));
        // Progress for up-1 is gone once the upload completes.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/progress/up-1")).StatusCode);
        // An upload id that decodes to ../x is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Api}/chunk/status?uploadId=..%2Fx")).StatusCode);
    }

    [Fact]
    public async Task Info_download_and_delete_serve_the_stored_file()
    {
        using var app = ExampleApp.Create();
        var client = app.CreateClient();
        var stored = await Upload(client, "a.txt", "hello");

        var download = await client.GetAsync($"{Api}/{stored.FileGuid}/download");
        var info = await client.GetFromJsonAsync<JsonElement>($"{Api}/{stored.FileGuid}/info");
        var deleted = await client.DeleteAsync($"{Api}/{stored.FileGuid}");

        Assert.Equal("hello", await download.Content.ReadAsStringAsync());
        Assert.Equal("text/plain", download.Content.Headers.ContentType!.MediaType);
        // The stored name and type come back as Content-Disposition and Content-Type.
        Assert.Equal("a.txt", download.Content.Headers.ContentDisposition!.FileName);
        Assert.Equal(5, info.GetProperty("fileSize").GetInt64());
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        // After delete, info for the same Guid answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/{stored.FileGuid}/info")).StatusCode);
    }

    [Fact]
    public async Task Exists_finds_stored_content_by_hash_only_when_instant_upload_is_on()
    {
        using var on = ExampleApp.Create(null, "EnableInstantUpload=true");
        // The off app shares nothing with the on app; it only shows that exists answers 404 when
        // instant upload is disabled.
        using var off = ExampleApp.Create();
        var client = on.CreateClient();
        var stored = await Upload(client, "a.txt", "hello");
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("hello")));

        var hit = await client.GetFromJsonAsync<JsonElement>($"{Api}/exists?hash={hash}&size=5");
        // The same hash with size 6 instead of 5 is a miss, because both must match.
        var miss = await client.GetFromJsonAsync<JsonElement>($"{Api}/exists?hash={hash}&size=6");

        Assert.Equal(stored.FileGuid, hit.GetProperty("fileGuid").GetGuid());
        Assert.False(miss.GetProperty("exists").GetBoolean());
        // A hash that is not hex SHA-256 is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"{Api}/exists?hash=xyz&size=5")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await off.CreateClient().GetAsync($"{Api}/exists?hash={hash}&size=5")).StatusCode);
    }
}
