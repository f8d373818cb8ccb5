/*
 * Drives the example app's page in a real Chromium through Playwright, against the app served by
 * Kestrel on a free loopback port. InitializeAsync starts the server, launches the browser, hooks
 * request recording into _posts and opens the page. Each test then acts on the page and checks the
 * outcome through the app's own IUploaderProvider. xUnit builds a new instance per test, so each
 * test gets its own app, browser and empty _posts list, and DisposeAsync tears them down.
 */
using System.Security.Cryptography;
using System.Text;
using CoreUpload.Providers;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Playwright;

namespace CoreUpload.Tests;

/// <summary>
/// The example's page in Debian's Chromium, the example served on a loopback port.
/// </summary>
public class BrowserTests : IAsyncLifetime
{
    WebApplicationFactory<Program> _app = null!;
    IPlaywright _playwright = null!;
    IBrowser _browser = null!;
    IPage _page = null!;
    /// <summary>
    /// Absolute paths of POST requests the page sends under /api/upload/, so a test can count chunk
    /// posts or prove that nothing was sent.
    /// </summary>
    readonly List<string> _posts = new();

    public async Task InitializeAsync()
    {
        _app = ExampleApp.Create();
        // Port 0 lets the OS pick a free port, and the server must be started before its bound
        // address can be read from IServerAddressesFeature.
        _app.UseKestrel(0);
        _app.StartServer();
        string url = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        _playwright = await Playwright.CreateAsync();
        _browser = await _playwright.Chromium.LaunchAsync(new()
        {
            ExecutablePath = "/usr/bin/chromium",
            Args = new[] { "--no-sandbox", "--disable-gpu", "--disable-background-networking", "--disable-component-update", "--no-first-run" },
        });
        _page = await _browser.NewPageAsync();
        // The handler is attached before GotoAsync, so requests made while the page loads are
        // recorded too.
        _page.Request += (_, request) => { if (request.Method == "POST" && request.Url.Contains("/api/upload/")) _posts.Add(new Uri(request.Url).AbsolutePath); };
        await _page.GotoAsync(url);
    }

    public async Task DisposeAsync()
    {
        await _browser.DisposeAsync();
        _playwright.Dispose();
        _app.Dispose();
    }

    static FilePayload File(string name, string body) => new() { Name = name, MimeType = "text/plain", Buffer = Encoding.UTF8.GetBytes(body) };

    /// <summary>
    /// Looks a file up by lowercase hex SHA-256 of the UTF-8 body, with body.Length as the size;
    /// that equals the byte count only because every body here is ASCII, e.g. "alpha" gives size 5.
    /// </summary>
    Task<Models.UploadedFileInfo?> Stored(string body) =>
        _app.Services.GetRequiredService<IUploaderProvider>().FindByHashAsync(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(body))), body.Length);

    [Fact]
    public async Task Drop_zone_uploads_two_files_to_the_server()
    {
        await _page.SetInputFilesAsync(".cu-dropzone-standalone .cu-file-input", new[] { File("a.txt", "alpha"), File("b.txt", "bravo!") });
        await _page.WaitForFunctionAsync("() => document.querySelectorAll('.cu-queue .cu-complete').length === 2");

        Assert.Equal("a.txt", (await Stored("alpha"))?.FileName);
        Assert.Equal("b.txt", (await Stored("bravo!"))?.FileName);
    }

    [Fact]
    public async Task Attachments_upload_remove_one_and_keep_the_other_in_the_hidden_field()
    {
        await _page.SetInputFilesAsync(".cu-attachments .cu-file-input", new[] { File("a.txt", "keep me"), File("b.txt", "remove me") });
        await _page.WaitForFunctionAsync("() => document.getElementById('attachmentIds').value.split(',').length === 2");
        // The removed file's Guid is read before clicking remove, because afterwards the provider
        // must no longer return it.
        var removed = (await Stored("remove me"))!.Guid;

        await _page.ClickAsync(".cu-attachments-list .cu-file:has-text('b.txt') .cu-remove-btn");
        await _page.WaitForFunctionAsync("() => document.querySelectorAll('.cu-attachments-list .cu-file').length === 1");

        Assert.Equal((await Stored("keep me"))!.Guid.ToString(), await _page.InputValueAsync("#attachmentIds"));
        Assert.Null(await _app.Services.GetRequiredService<IUploaderProvider>().GetAsync(removed));
    }

    [Fact]
    public async Task Blazor_component_uploads_in_chunks_and_lists_the_completed_file()
    {
        // State Attached waits only for the input to exist in the DOM, whether or not it is shown.
        await _page.WaitForSelectorAsync("#blazor-uploader .cu-file-input", new() { State = WaitForSelectorState.Attached });
        string body = new('x', 150_000);

        await _page.SetInputFilesAsync("#blazor-uploader .cu-file-input", File("big.txt", body));
        await _page.WaitForSelectorAsync(".uploaded-files li:has-text('big.txt')");

        // Expects the 150,000-byte body to go up as exactly three POSTs ending in /chunk.
        Assert.Equal(3, _posts.Count(p => p.EndsWith("/chunk")));
        Assert.Contains((await Stored(body))!.Guid.ToString(), await _page.InnerTextAsync(".uploaded-files"));
    }

    [Fact]
    public async Task A_file_refused_by_the_extension_list_shows_its_reason_and_is_not_sent()
    {
        await _page.SetInputFilesAsync(".cu-attachments .cu-file-input", File("tool.exe", "MZ"));

        Assert.Contains("not allowed", await _page.InnerTextAsync(".cu-attachments-list .cu-error"));
        // The error text appears with no upload POST recorded, so the refusal happens in the page
        // before anything is sent.
        Assert.Empty(_posts);
    }
}
