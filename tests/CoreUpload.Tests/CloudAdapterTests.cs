/*
 * Exercises the S3 and GCS cloud upload adapters, whose endpoints hand the storage work to a
 * signer the caller registers. RecordingSigner stands in for that signer: it returns fixed ids and
 * logs the sign and complete requests it receives. Post sends JSON bodies with an optional
 * X-Upload-Session token. The tests check the 501 answer when no signer is registered. They check
 * that, with signed sessions required, S3 calls take their upload id and key from the token rather
 * than the body, and that ETags are stripped of quotes and spaces. They also check that GCS
 * signing accepts only an HTTPS googleapis session URI.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CoreUpload.Models;
using CoreUpload.Providers;
using Microsoft.Extensions.DependencyInjection;

namespace CoreUpload.Tests;

public class CloudAdapterTests
{
    const string Api = "/api/upload";

    /// <summary>
    /// The caller's signer: hands out fixed ids and records what reaches it.
    /// </summary>
    class RecordingSigner : IS3Signer, IGcsSigner
    {
        /// <summary>
        /// Holds the S3 sign and complete requests in arrival order, so the last entry is what the
        /// complete step passed on.
        /// </summary>
        public List<object> Calls { get; } = new();

        public Task<S3CreateResult> CreateMultipartUploadAsync(S3CreateRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult(new S3CreateResult { UploadId = "u1", Key = "k1" });
        public Task<S3SignResult> SignPartsAsync(S3SignRequest request, CancellationToken cancellationToken = default)
        {
            Calls.Add(request);
            // One URL per requested part number, built from the key the signer was given, so the
            // URL shows which key reached it.
            return Task.FromResult(new S3SignResult { Urls = request.PartNumbers!.ToDictionary(n => n, n => $"https://s3.test/{request.Key}?part={n}") });
        }
        public Task<S3ListPartsResult?> ListPartsAsync(S3ListPartsRequest request, CancellationToken cancellationToken = default) =>
            Task.FromResult<S3ListPartsResult?>(new S3ListPartsResult { Parts = { new S3Part { PartNumber = 1, Size = 5, ETag = " \"e1\" " } } });
        public Task<S3CompleteResult> CompleteMultipartUploadAsync(S3CompleteRequest request, CancellationToken cancellationToken = default)
        {
            Calls.Add(request);
            return Task.FromResult(new S3CompleteResult { FileName = "a.txt" });
        }
        public Task AbortMultipartUploadAsync(S3AbortRequest request, CancellationToken cancellationToken = default) => Task.CompletedTask;
        /// <summary>
        /// GCS create and complete are not reached by these tests; SignChunkAsync echoes the
        /// session URI so the test can see it passed through unchanged.
        /// </summary>
        public Task<GcsCreateResult> CreateUploadAsync(GcsCreateRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<GcsSignResult> SignChunkAsync(GcsSignRequest request, CancellationToken cancellationToken = default) => Task.FromResult(new GcsSignResult { Url = request.SessionUri! });
        public Task<GcsCompleteResult> CompleteUploadAsync(GcsCompleteRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task AbortUploadAsync(GcsAbortRequest request, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    static Task<HttpResponseMessage> Post(HttpClient client, string path, object body, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{Api}/{path}") { Content = JsonContent.Create(body) };
        // Adds the header only when a token is given, so the same helper covers the missing-token
        // case.
        if (token != null)
            request.Headers.Add("X-Upload-Session", token);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task Without_a_signer_the_adapters_answer_501()
    {
        using var app = ExampleApp.Create();
        var client = app.CreateClient();
        foreach (var path in new[] { "s3/create", "azure/create", "gcs/create" })
            Assert.Equal(HttpStatusCode.NotImplemented, (await Post(client, path, new { fileName = "a.txt", fileSize = 1 })).StatusCode);
    }

    [Fact]
    public async Task S3_calls_carry_the_session_tokens_ids_to_the_signer_with_normalized_etags()
    {
        var signer = new RecordingSigner();
        // RequireSignedCloudSessions makes later S3 calls depend on the token from create, and the
        // extension list allows only txt, so a.exe is refused at create.
        using var app = ExampleApp.Create(s => s.AddSingleton<IS3Signer>(signer), "RequireSignedCloudSessions=true", "AllowedExtensions:0=txt");
        var client = app.CreateClient();

        var refused = await Post(client, "s3/create", new { fileName = "a.exe", fileSize = 1 });
        var created = await (await Post(client, "s3/create", new { fileName = "a.txt", fileSize = 5 })).Content.ReadFromJsonAsync<JsonElement>();
        string token = created.GetProperty("uploadToken").GetString()!;
        // The body names another upload id and key, but the signed URL uses k1, so the ids come
        // from the token.
        var signed = await (await Post(client, "s3/sign", new { uploadId = "forged", key = "other", partNumbers = new[] { 1 } }, token)).Content.ReadFromJsonAsync<JsonElement>();
        var listed = await (await Post(client, "s3/list-parts", new { }, token)).Content.ReadFromJsonAsync<JsonElement>();
        await Post(client, "s3/complete", new { parts = new[] { new { partNumber = 1, eTag = "\"e1\"" } } }, token);
        var noToken = await Post(client, "s3/sign", new { uploadId = "u1", key = "k1", partNumbers = new[] { 1 } });
        // Alters the token's last four characters so its signature no longer matches.
        var forged = await Post(client, "s3/sign", new { uploadId = "u1", key = "k1", partNumbers = new[] { 1 } }, token[..^4] + "AAAA");

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(("u1", "k1"), (created.GetProperty("uploadId").GetString(), created.GetProperty("key").GetString()));
        Assert.Equal("https://s3.test/k1?part=1", signed.GetProperty("urls").GetProperty("1").GetString());
        Assert.Equal("e1", listed.GetProperty("parts")[0].GetProperty("etag").GetString());
        var complete = Assert.IsType<S3CompleteRequest>(signer.Calls[^1]);
        Assert.Equal(("u1", "k1", "e1"), (complete.UploadId, complete.Key, complete.Parts![0].ETag));
        Assert.Equal(HttpStatusCode.Forbidden, noToken.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
    }

    [Fact]
    public async Task Gcs_sign_accepts_only_an_https_googleapis_session_uri()
    {
        using var app = ExampleApp.Create(s => s.AddSingleton<IGcsSigner, RecordingSigner>());
        var client = app.CreateClient();
        const string session = "https://storage.googleapis.com/upload/storage/v1/b/x/o?upload_id=1";

        var ok = await Post(client, "gcs/sign", new { uploadId = "u", objectName = "o", sessionUri = session });
        var evil = await Post(client, "gcs/sign", new { uploadId = "u", objectName = "o", sessionUri = "https://evil.test/upload" });

        Assert.Equal(session, (await ok.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("url").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, evil.StatusCode);
    }
}
