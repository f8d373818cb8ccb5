using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace CoreUpload.Components;

/// <summary>Single-file snapshot emitted by the CoreUpload runtime.</summary>
public sealed class CoreUploadFile
{
    /// <summary>
    /// Server-assigned identifier; empty until the runtime supplies one.
    /// </summary>
    public string FileId { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Size in bytes.
    /// </summary>
    public long FileSize { get; set; }
    public string ContentType { get; set; } = string.Empty;
    /// <summary>
    /// Path within a dropped folder when folder upload is on; empty otherwise.
    /// </summary>
    public string RelativePath { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>True when the server reported the file as a duplicate.</summary>
    public bool Deduped { get; set; }
}

/// <summary>Per-file progress update.</summary>
public sealed class CoreUploadProgress
{
    public string FileName { get; set; } = string.Empty;
    /// <summary>
    /// Whole-number percentage of Loaded over Total, e.g. 512 of 2048 bytes is 25.
    /// </summary>
    public int Percent { get; set; }
    /// <summary>
    /// Bytes sent so far out of Total.
    /// </summary>
    public long Loaded { get; set; }
    public long Total { get; set; }
}

/// <summary>Per-file error surfaced by the CoreUpload runtime.</summary>
public sealed class CoreUploadError
{
    public string FileName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Blazor component that hosts the CoreUpload JS runtime with a two-way C# API.
///
/// <para>All nine upload-page settings are exposed as typed parameters
/// (<see cref="UploadUrl"/>, <see cref="Multiple"/>, <see cref="AutoUpload"/>,
/// <see cref="Chunked"/>, <see cref="ChunkSize"/>, <see cref="MaxFileSize"/>,
/// <see cref="AllowedExtensions"/>, <see cref="MaxFiles"/>,
/// <see cref="WebkitDirectory"/>). Arbitrary options not listed there can
/// be passed through <see cref="Options"/>.</para>
///
/// <para>Event parameters are strongly typed so host code never has to parse
/// JS payloads:</para>
/// <code>
/// &lt;CoreUploader OnTaskComplete="HandleComplete" ChunkSize="2048576" /&gt;
///
/// @code {
///   void HandleComplete(CoreUploadFile f) => Log(f.FileName);
/// }
/// </code>
/// </summary>
public class CoreUploader : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Injected by Blazor before the first render, so it is never null in OnAfterRenderAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Filled by the element capture during render and passed to the JS create call.
    /// </summary>
    private ElementReference _element;
    private IJSObjectReference? _module;
    private IJSObjectReference? _uploader;
    /// <summary>
    /// Lets the JS module call the JSInvokable methods below; disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<CoreUploader>? _selfRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "id", ElementId);
        // The reference is only valid after render, which is why JS setup waits for
        // OnAfterRenderAsync.
        builder.AddElementReferenceCapture(3, element => { _element = element; });
        builder.CloseElement();
    }

    // ---------------- Render parameters ----------------

    [Parameter] public string UploadUrl { get; set; } = "/api/upload/upload";
    [Parameter] public bool Multiple { get; set; } = true;
    [Parameter] public bool AutoUpload { get; set; } = true;
    [Parameter] public bool ShowProgress { get; set; } = true;
    [Parameter] public bool ShowThumbnails { get; set; } = true;
    [Parameter] public string? ElementId { get; set; }
    [Parameter] public string? CssClass { get; set; }

    // ---------------- Individual upload-page options ----------------

    /// <summary>Send files in chunks.</summary>
    [Parameter] public bool Chunked { get; set; }

    /// <summary>Chunk size in bytes.</summary>
    [Parameter] public int? ChunkSize { get; set; }

    /// <summary>Maximum single-file size in bytes.</summary>
    [Parameter] public long? MaxFileSize { get; set; }

    /// <summary>Comma-separated extension allowlist, e.g. <c>"jpg,png,pdf"</c>.</summary>
    [Parameter] public string? AllowedExtensions { get; set; }

    /// <summary>Maximum number of files per session.</summary>
    [Parameter] public int? MaxFiles { get; set; }

    /// <summary>Accept folder uploads.</summary>
    [Parameter] public bool WebkitDirectory { get; set; }

    /// <summary>Enable instant upload notifications.</summary>
    [Parameter] public bool InstantUpload { get; set; }

    /// <summary>Override the default button label.</summary>
    [Parameter] public string? ButtonText { get; set; }

    /// <summary>
    /// Arbitrary extra options merged into the options passed to the JS module.
    /// Use for advanced settings not surfaced as typed parameters.
    /// </summary>
    [Parameter] public Dictionary<string, object?>? Options { get; set; }

    // ---------------- Typed event callbacks ----------------

    [Parameter] public EventCallback<CoreUploadFile> OnTaskComplete { get; set; }
    /// <summary>
    /// Receives the files in the order the JS runtime reports them.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<CoreUploadFile>> OnQueueComplete { get; set; }
    [Parameter] public EventCallback<CoreUploadProgress> OnProgress { get; set; }
    [Parameter] public EventCallback<CoreUploadError> OnError { get; set; }
    [Parameter] public EventCallback<CoreUploadFile> OnFileAdded { get; set; }
    [Parameter] public EventCallback<CoreUploadFile> OnInstantUpload { get; set; }

    /// <summary>
    /// Runs JS setup once; later parameter changes are not pushed to the JS uploader.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render creates the module and uploader; repeating would create a second
        // instance.
        if (!firstRender) return;

        // Loads the JS module shipped as static content with this library.
        _module = await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/CoreUpload/js/coreupload-blazor.js");

        _selfRef = DotNetObjectReference.Create(this);

        // Build the JS options bag — one property per typed parameter,
        // plus any free-form entries from `Options`. Nulls are omitted.
        var jsOptions = new Dictionary<string, object?>
        {
            ["uploadUrl"] = UploadUrl,
            ["multiple"] = Multiple,
            ["autoUpload"] = AutoUpload,
            ["chunked"] = Chunked,
            ["showProgress"] = ShowProgress,
            ["showThumbnails"] = ShowThumbnails,
            ["instantUpload"] = InstantUpload,
            ["webkitdirectory"] = WebkitDirectory,
        };
        // Nullable settings are added only when set, so the JS module keeps its own defaults.
        if (ChunkSize is int cs) jsOptions["chunkSize"] = cs;
        if (MaxFileSize is long mfs) jsOptions["maxFileSize"] = mfs;
        if (MaxFiles is int mf) jsOptions["maxFiles"] = mf;
        // Null, empty or whitespace-only strings are left out.
        if (!string.IsNullOrWhiteSpace(AllowedExtensions)) jsOptions["allowedExtensions"] = AllowedExtensions;
        if (!string.IsNullOrWhiteSpace(ButtonText)) jsOptions["buttonText"] = ButtonText;
        // Free-form entries are applied last and overwrite typed settings with the same key.
        if (Options != null)
            foreach (var (k, v) in Options) jsOptions[k] = v;

        // Until this completes, _uploader is null and the imperative calls below do nothing.
        _uploader = await _module.InvokeAsync<IJSObjectReference>(
            "create", _element, jsOptions, _selfRef);
    }

    // ---------------- Imperative API ----------------

    /// <summary>Start the currently-queued uploads. Use with <c>AutoUpload="false"</c>.</summary>
    public async Task UploadAsync()
    {
        // Calls made before the uploader exists are silently ignored.
        if (_uploader != null) await _uploader.InvokeVoidAsync("upload");
    }

    /// <summary>Open the OS file picker.</summary>
    public async Task BrowseAsync()
    {
        if (_uploader != null) await _uploader.InvokeVoidAsync("browse");
    }

    /// <summary>Pause all active uploads.</summary>
    public async Task PauseAsync()
    {
        if (_uploader != null) await _uploader.InvokeVoidAsync("pause");
    }

    /// <summary>Resume all paused uploads.</summary>
    public async Task ResumeAsync()
    {
        if (_uploader != null) await _uploader.InvokeVoidAsync("resume");
    }

    /// <summary>Cancel all in-flight uploads.</summary>
    public async Task CancelAsync()
    {
        if (_uploader != null) await _uploader.InvokeVoidAsync("cancel");
    }

    /// <summary>Clear the file list.</summary>
    public async Task ClearAsync()
    {
        if (_uploader != null) await _uploader.InvokeVoidAsync("clear");
    }

    /// <summary>Returns the array of successfully uploaded file records.</summary>
    public async Task<IReadOnlyList<CoreUploadFile>> GetCompletedAsync()
    {
        // Returns an empty list instead of throwing when called before JS setup finishes.
        if (_uploader == null) return Array.Empty<CoreUploadFile>();
        return await _uploader.InvokeAsync<CoreUploadFile[]>("getCompleted");
    }

    // ---------------- JSInvokable callbacks ----------------
    // These are invoked by coreupload-blazor.js via DotNetObjectReference.

    [JSInvokable]
    public Task OnTaskCompleteAsync(CoreUploadFile file) => OnTaskComplete.InvokeAsync(file);

    /// <summary>
    /// Host code sees the array as a read-only list.
    /// </summary>
    [JSInvokable]
    public Task OnQueueCompleteAsync(CoreUploadFile[] files) => OnQueueComplete.InvokeAsync(files);

    [JSInvokable]
    public Task OnProgressAsync(CoreUploadProgress progress) => OnProgress.InvokeAsync(progress);

    [JSInvokable]
    public Task OnErrorAsync(CoreUploadError error) => OnError.InvokeAsync(error);

    [JSInvokable]
    public Task OnFileAddedAsync(CoreUploadFile file) => OnFileAdded.InvokeAsync(file);

    [JSInvokable]
    public Task OnInstantUploadAsync(CoreUploadFile file) => OnInstantUpload.InvokeAsync(file);

    /// <summary>
    /// Safe to call before setup: each reference is checked for null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // The JS side may already be gone when the component is torn down, so these failures are
        // swallowed.
        try
        {
            if (_uploader != null)
            {
                // Tells the JS uploader to release its own resources before the reference is
                // dropped.
                await _uploader.InvokeVoidAsync("destroy");
                await _uploader.DisposeAsync();
            }
            if (_module != null) await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { /* Circuit already gone. */ }
        catch (ObjectDisposedException) { /* Object reference already disposed. */ }
        catch (InvalidOperationException) { /* JS runtime torn down during dispose. */ }
        finally
        {
            // Always released, even if JS cleanup threw, so the component can be collected.
            _selfRef?.Dispose();
        }
    }
}
