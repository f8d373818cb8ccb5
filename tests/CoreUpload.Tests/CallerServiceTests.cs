/*
 * Checks that services the caller registers change how the library answers. An IImageTransformer
 * shapes downloads that ask for a width, and an IUploadAuthorizationHandler decides who sees files
 * and who may get signed cloud uploads. Each test builds its own app with one such service added,
 * then uploads a PNG through UploadPng.
 */
using System.Net;
using System.Net.Http.Json;
using CoreUpload.Models;
using CoreUpload.Providers;
using CoreUpload.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace CoreUpload.Tests;

/// <summary>
/// Services the library declares and its caller hands in.
/// </summary>
public class CallerServiceTests
{
    const string Api = "/api/upload";

    class HalfTransformer : IImageTransformer
    {
        /// <summary>
        /// Returns a zeroed array as long as the w query value, typed image/webp, so the response
        /// size shows the transformer ran; w=7 yields 7 bytes.
        /// </summary>
        public Task<(byte[] Bytes, string ContentType)> TransformAsync(Stream source, IQueryCollection query, string sourceContentType) =>
            Task.FromResult((new byte[int.Parse(query["w"]!)], "image/webp"));
    }

    class DenyAll : IUploadAuthorizationHandler
    {
        public ValueTask<bool> AuthorizeAsync(HttpContext context, Guid fileGuid, UploadFileAction action, CancellationToken cancellationToken) => new(false);
        public ValueTask<bool> AuthorizeSigningAsync(HttpContext context, string operation, CancellationToken cancellationToken) => new(false);
    }

    /// <summary>
    /// Posts 100 zero bytes labelled image/png as form field file, named p.png, and returns the
    /// Guid the server assigns.
    /// </summary>
    static async Task<Guid> UploadPng(HttpClient client)
    {
        var part = new ByteArrayContent(new byte[100]);
        part.Headers.ContentType = new("image/png");
        var response = await client.PostAsync($"{Api}/upload", new MultipartFormDataContent { { part, "file", "p.png" } });
        return (await response.Content.ReadFromJsonAsync<UploadResult>())!.FileGuid;
    }

    [Fact]
    public async Task Download_of_an_image_with_a_width_returns_the_transformers_output()
    {
        using var app = ExampleApp.Create(s => s.AddSingleton<IImageTransformer, HalfTransformer>());
        var client = app.CreateClient();
        var guid = await UploadPng(client);

        var variant = await client.GetAsync($"{Api}/{guid}/download?w=7");
        var original = await client.GetAsync($"{Api}/{guid}/download");

        Assert.Equal(("image/webp", 7), (variant.Content.Headers.ContentType!.MediaType, (await variant.Content.ReadAsByteArrayAsync()).Length));
        // Without w the stored 100 bytes come back unchanged, so the transformer is used only when
        // a width is asked for.
        Assert.Equal(100, (await original.Content.ReadAsByteArrayAsync()).Length);
    }

    [Fact]
    public async Task A_denying_authorization_handler_hides_files_and_refuses_signing()
    {
        using var app = ExampleApp.Create(s => s.AddSingleton<IUploadAuthorizationHandler, DenyAll>());
        var client = app.CreateClient();
        var guid = await UploadPng(client);

        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/{guid}/info")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Api}/{guid}/download")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"{Api}/{guid}")).StatusCode);
        // Denied files answer 404 rather than 403. Signing answers 403 even though no S3 signer is
        // registered, where the default app gives 501, so the signing check comes first.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.PostAsJsonAsync($"{Api}/s3/create", new { fileName = "a.txt", fileSize = 1 })).StatusCode);
    }
}
