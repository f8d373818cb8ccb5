/*
 * Covers three server features end to end: importing a file from a URL, the tus resumable
 * protocol, and removal of stale chunk parts. The import test gives the named HttpClient
 * CoreUploadImport the RemoteHandler, so no request leaves the process. The tus test runs one
 * upload through create, a checksum failure, an offset conflict and completion, then checks
 * termination and a size limit lowered mid-upload. The cleanup test polls chunk status until a
 * part older than the expiry disappears.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CoreUpload.Configuration;
using CoreUpload.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace CoreUpload.Tests;

public class ImportTusCleanupTests
{
    const string Api = "/api/upload";

    /// <summary>
    /// Stands for the remote server: answers every GET with a body of the requested length,
    /// without announcing its size when the path is /unsized.
    /// </summary>
    class RemoteHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The whole query string is the body length: a query of ?300 yields 300 zero bytes.
            var body = new byte[int.Parse(request.RequestUri!.Query.TrimStart('?'))];
            // For /unsized the content length is cleared, so the server learns the size only by
            // reading the stream.
            HttpContent content = request.RequestUri.AbsolutePath == "/unsized" ? new StreamContent(new MemoryStream(body)) { Headers = { ContentLength = null } } : new ByteArrayContent(body);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
        }
    }

    [Fact]
    public async Task Import_url_stores_the_remote_file_streams_events_and_keeps_the_size_limit()
    {
        // MaxFileSizeBytes=1000 admits the 300- and 500-byte bodies and refuses the 2000-byte
        // unsized one.
        using var app = ExampleApp.Create(s => s.AddHttpClient("CoreUploadImport").ConfigurePrimaryHttpMessageHandler(() => new RemoteHandler()), "MaxFileSizeBytes=1000");
        var client = app.CreateClient();

        var plain = await (await client.PostAsJsonAsync($"{Api}/import-url", new { url = "https://remote.test/files/r.bin?300" })).Content.ReadFromJsonAsync<UploadResult>();
        var streamed = new HttpRequestMessage(HttpMethod.Post, $"{Api}/import-url") { Content = JsonContent.Create(new { url = "https://remote.test/x?500", fileName = "n.bin" }) };
        // Asking for NDJSON makes the endpoint answer with one JSON event per line instead of a
        // single result.
        streamed.Headers.Add("Accept", "application/x-ndjson");
        var events = (await (await client.SendAsync(streamed)).Content.ReadAsStringAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        var unsized = await (await client.PostAsJsonAsync($"{Api}/import-url", new { url = "https://remote.test/unsized?2000" })).Content.ReadFromJsonAsync<UploadResult>();

        Assert.Equal(("r.bin", 300L), (plain!.FileName, plain.FileSize));
        Assert.Equal(new[] { "started", "progress", "complete" }, events.Select(e => e.GetProperty("type").GetString()).Distinct());
        Assert.Equal(500, events[^1].GetProperty("size").GetInt64());
        // Though no size was announced, the 2000-byte body is still refused against the 1000-byte
        // limit.
        Assert.Contains("maximum size", unsized!.ErrorMessage);
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"{Api}/import-url", new { url = "ftp://remote.test/a" })).StatusCode);
    }

    [Fact]
    public async Task Tus_upload_checks_offsets_and_checksums_and_stores_the_finished_file()
    {
        // Instant upload is switched on so the exists endpoint, which answers 404 when it is off,
        // can confirm the finished file.
        using var app = ExampleApp.Create(null, "EnableInstantUpload=true");
        var client = app.CreateClient();
        client.DefaultRequestHeaders.Add("Tus-Resumable", "1.0.0");
        // Builds a tus request; a body goes as application/offset+octet-stream with its
        // Upload-Offset, as tus PATCH requires.
        HttpRequestMessage Tus(HttpMethod method, string url, string? body = null, long offset = 0)
        {
            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(body);
                request.Content.Headers.ContentType = new("application/offset+octet-stream");
                request.Headers.Add("Upload-Offset", offset.ToString());
            }
            return request;
        }

        var create = Tus(HttpMethod.Post, $"{Api}/tus");
        create.Headers.Add("Upload-Length", "11");
        // Tus metadata is a key followed by its Base64 value, and this file name is the one the
        // stored file must carry.
        create.Headers.Add("Upload-Metadata", "filename " + Convert.ToBase64String(Encoding.UTF8.GetBytes("t.txt")));
        var created = await client.SendAsync(create);
        string url = created.Headers.Location!.ToString();

        var corrupt = Tus(HttpMethod.Patch, url, "hello");
        // A SHA-1 checksum of different bytes: the server must answer 460 and keep nothing, which
        // the HEAD offset of 0 confirms.
        corrupt.Headers.Add("Upload-Checksum", "sha1 " + Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes("other"))));
        var corruptResponse = await client.SendAsync(corrupt);
        var head = await client.SendAsync(Tus(HttpMethod.Head, url));
        var first = Tus(HttpMethod.Patch, url, "hello");
        first.Headers.Add("Upload-Checksum", "sha256 " + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("hello"))));
        await client.SendAsync(first);
        // Five bytes are stored by now, so a PATCH claiming offset 3 gets 409 Conflict.
        var wrongOffset = await client.SendAsync(Tus(HttpMethod.Patch, url, " world", 3));
        // Offset 5 plus six bytes reaches the declared length of 11, which completes the upload.
        var last = await client.SendAsync(Tus(HttpMethod.Patch, url, " world", 5));
        string hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("hello world")));
        var stored = await client.GetFromJsonAsync<JsonElement>($"{Api}/exists?hash={hash}&size=11");

        var other = Tus(HttpMethod.Post, $"{Api}/tus");
        other.Headers.Add("Upload-Length", "3");
        string otherUrl = (await client.SendAsync(other)).Headers.Location!.ToString();
        // Deleting an unfinished upload makes a later HEAD on its URL answer 404.
        await client.SendAsync(Tus(HttpMethod.Delete, otherUrl));

        // The host lowers the size limit while an upload is in flight: the last PATCH must not report success.
        var late = Tus(HttpMethod.Post, $"{Api}/tus");
        late.Headers.Add("Upload-Length", "11");
        string lateUrl = (await client.SendAsync(late)).Headers.Location!.ToString();
        // IOptions<T>.Value is one cached instance, so this change reaches the running app.
        app.Services.GetRequiredService<IOptions<CoreUploadOptions>>().Value.MaxFileSizeBytes = 5;
        var refused = await client.SendAsync(Tus(HttpMethod.Patch, lateUrl, "hello world"));

        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        Assert.Equal(460, (int)corruptResponse.StatusCode);
        Assert.Equal("0", head.Headers.GetValues("Upload-Offset").Single());
        Assert.Equal(HttpStatusCode.Conflict, wrongOffset.StatusCode);
        Assert.Equal("11", last.Headers.GetValues("Upload-Offset").Single());
        Assert.Equal("t.txt", stored.GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.SendAsync(Tus(HttpMethod.Head, otherUrl))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("maximum size", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Temp_parts_older_than_the_expiry_are_removed_while_the_app_runs()
    {
        using var app = ExampleApp.Create(null, "TempFileExpiry=00:00:01");
        var client = app.CreateClient();
        var chunk = new HttpRequestMessage(HttpMethod.Post, $"{Api}/chunk") { Content = new StringContent("AAAA") };
        foreach (var (k, v) in new[] { ("X-Upload-Id", "old"), ("X-Chunk-Index", "0"), ("X-Chunk-Count", "2"), ("X-File-Name", "c.txt"), ("X-File-Size", "8") })
            chunk.Headers.Add(k, v);
        await client.SendAsync(chunk);
        Assert.Contains("\"found\":true", await client.GetStringAsync($"{Api}/chunk/status?uploadId=old"));

        // Polls at most 50 times, 200 ms apart, for about ten seconds in all, giving the
        // background cleanup time to remove the one-second-old part.
        for (int i = 0; i < 50 && (await client.GetStringAsync($"{Api}/chunk/status?uploadId=old")).Contains("\"found\":true"); i++)
            await Task.Delay(200);

        Assert.Contains("\"found\":false", await client.GetStringAsync($"{Api}/chunk/status?uploadId=old"));
    }
}
