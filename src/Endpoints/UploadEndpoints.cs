/*
 * Registers the upload HTTP API as one route group under the configured prefix. The group covers
 * direct multipart uploads, a server-side chunked protocol, file info, download and delete behind
 * an optional per-file authorization gate, a hash-based dedup probe, signing relays for S3, Azure
 * Blob and GCS client-side uploads, remote URL import with optional NDJSON progress, and a TUS 1.0
 * server. Options are read once at mapping time and captured by every handler, together with two
 * local helpers: OperationFailed turns exceptions into client errors, and TryValidateCloudSession
 * lets a signed session token replace client-supplied cloud ids. Cloud routes resolve an optional
 * signer per request and answer 501 when none is registered. TUS routes stage bytes in TusStorage
 * until the declared length is reached, then pass the file to UploadFileAsync like the direct
 * upload routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CoreUpload.Configuration;
using CoreUpload.Models;
using CoreUpload.Providers;
using CoreUpload.Security;
using CoreUpload.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CoreUpload.Endpoints;

/// <summary>
/// Holds the mapping extension and its helpers; it has no static fields, so all per-app state lives
/// in the closures that MapCoreUploadEndpoints creates.
/// </summary>
public static class UploadEndpoints
{
    /// <summary>
    /// Maps every route onto one group built from RoutePrefix and returns that group, so the caller
    /// can attach conventions such as authorization or rate limiting to all routes at once.
    /// </summary>
    public static RouteGroupBuilder MapCoreUploadEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // Read once from the root provider when the routes are mapped; the handlers close over
        // this instance, so the prefix, verboseErrors and every flag checked below stay fixed for
        // the lifetime of the app.
        CoreUploadOptions options = endpoints.ServiceProvider
            .GetRequiredService<IOptions<CoreUploadOptions>>().Value;
        // The trailing slash is trimmed so templates like "/upload" join without a double slash,
        // e.g. "/api/files/" becomes "/api/files"; the TUS Location header below is built from the
        // same value.
        string prefix = options.RoutePrefix.TrimEnd('/');
        var group = endpoints.MapGroup(prefix);

        // Null when no ILoggerFactory is registered; OperationFailed still returns a reference id
        // in that case, but the exception is not recorded anywhere.
        ILogger? errorLogger = endpoints.ServiceProvider
            .GetService<ILoggerFactory>()?.CreateLogger("CoreUpload.Endpoints");
        bool verboseErrors = options.VerboseErrors;

        // Turns a caught exception into the error body sent to the client. With VerboseErrors the
        // raw exception message is returned and nothing is logged. Otherwise the first 12 of the
        // 32 hex digits of a new GUID become a correlation id, the full exception is logged under
        // it, and the client sees only text such as "Upload operation failed. Reference:
        // 3f2a9c0b41d7", which can be matched to the log entry.
        UploadResult OperationFailed(Exception ex, string what)
        {
            if (verboseErrors)
                return UploadResult.Error(ex.Message);
            string corrId = Guid.NewGuid().ToString("N")[..12];
            errorLogger?.LogError(ex, "{What} failed. CorrelationId={CorrelationId}", what, corrId);
            return UploadResult.Error($"{what} failed. Reference: {corrId}");
        }

        // Signed cloud-part session gate: a valid X-Upload-Session token supplies the ids;
        // without one the call passes only when signed sessions are not required.
        bool TryValidateCloudSession(HttpContext http, ref string uploadId, ref string key, out long declaredSize)
        {
            // declaredSize stays 0 unless a token validates. A missing header, a missing token
            // service and a token that fails validation are all handled the same way: the ref
            // values keep what the client sent in the body.
            declaredSize = 0;
            // Resolved per request, so the token service is optional. The create routes call Issue
            // on this same service, and the follow-up cloud routes validate against it.
            CloudUploadSessionTokenService? signer = http.RequestServices.GetService<CloudUploadSessionTokenService>();
            string? raw = http.Request.Headers["X-Upload-Session"].FirstOrDefault();
            // With no service registered, the null-conditional call yields null. Any null result
            // fails the property pattern and falls through to the option check.
            if (signer?.Validate(raw) is { } session)
            {
                uploadId = session.UploadId;
                key = session.Key;
                declaredSize = session.DeclaredSize;
                return true;
            }

            // A present but invalid token counts as no token. When signed sessions are optional,
            // the call goes ahead with the ids from the request body.
            return !options.RequireSignedCloudSessions;
        }

        // With antiforgery off in options, every route in the group opts out through group
        // metadata. With it on, the group is left to the app's antiforgery setup.
        if (!options.EnableAntiforgery)
        {
            group.DisableAntiforgery();
        }

        // Single-file multipart upload. Only the first file part in the form is stored and any
        // others are ignored. The UploadResult comes back with 200 on success and 400 on failure.
        group.MapPost("/upload", async (HttpContext context, IUploadService uploadService) =>
        {
            // Checked before ReadFormAsync because reading a form from a request without a form
            // content type throws instead of returning an empty form.
            if (!context.Request.HasFormContentType)
            {
                return Results.BadRequest(UploadResult.Error("Expected multipart form data."));
            }

            var form = await context.Request.ReadFormAsync();
            var file = form.Files.FirstOrDefault();
            // A zero-length part counts as no file, so an empty upload is rejected here and never
            // reaches the service.
            if (file == null || file.Length == 0)
            {
                return Results.BadRequest(UploadResult.Error("No file provided."));
            }

            // Folder uploads can carry a target sub-path in a form field or a header;
            // ReadRelativePath picks one and sanitizes it before it is passed on.
            string? relativePath = ReadRelativePath(context, form);
            // Disposed when the handler returns, which is after UploadFileAsync has finished
            // reading it.
            await using var stream = file.OpenReadStream();
            var result = await uploadService.UploadFileAsync(
                stream, file.FileName, file.Length, file.ContentType, relativePath);

            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Uploads the file parts of one form in sequence. Once the form passes the checks, the
        // route answers 200 with one UploadResult per non-empty file in form order, so per-file
        // failures appear only inside that list.
        group.MapPost("/upload/multiple", async (HttpContext context, IUploadService uploadService) =>
        {
            if (!context.Request.HasFormContentType)
                return Results.BadRequest(UploadResult.Error("Expected multipart form data."));

            var form = await context.Request.ReadFormAsync();

            // A limit of 0 or less turns the cap off. With MaxFilesPerUpload 5, a form with 6
            // files is rejected before any file is stored, and a form with exactly 5 passes.
            if (options.MaxFilesPerUpload > 0 && form.Files.Count > options.MaxFilesPerUpload)
                return Results.BadRequest(UploadResult.Error(
                    $"Too many files. Maximum allowed per upload is {options.MaxFilesPerUpload}."));

            // A custom relative path is only valid when a single file is sent; multiple
            // files each keep their own name to avoid one file overwriting another.
            string? relativePath = form.Files.Count == 1 ? ReadRelativePath(context, form) : null;

            var results = new List<UploadResult>();
            foreach (var file in form.Files)
            {
                // Empty parts are skipped without adding an entry, so the result list can be
                // shorter than form.Files: 3 files with one empty yield 2 results.
                if (file.Length == 0) continue;
                await using var stream = file.OpenReadStream();
                var result = await uploadService.UploadFileAsync(
                    stream, file.FileName, file.Length, file.ContentType, relativePath);
                results.Add(result);
            }

            return Results.Ok(results);
        });

        // One step of the server-side chunked upload. The metadata travels in X-Upload-Id,
        // X-Chunk-Index, X-Chunk-Count, X-File-Name and X-File-Size, and the raw request body is
        // the chunk itself, so no form parsing happens. The reply is 200 even when the service
        // reports a failure; the client reads the ok and error fields.
        group.MapPost("/chunk", async (HttpContext context, IUploadService uploadService) =>
        {
            var uploadId = context.Request.Headers["X-Upload-Id"].FirstOrDefault();
            var chunkIndexHeader = context.Request.Headers["X-Chunk-Index"].FirstOrDefault();
            var totalChunksHeader = context.Request.Headers["X-Chunk-Count"].FirstOrDefault();
            var fileName = context.Request.Headers["X-File-Name"].FirstOrDefault();
            var fileSizeHeader = context.Request.Headers["X-File-Size"].FirstOrDefault();

            // X-File-Size is not part of this presence check. A missing size still fails below,
            // because long.TryParse of null returns false, so the client gets "Invalid chunk
            // headers." instead.
            if (string.IsNullOrEmpty(uploadId) || string.IsNullOrEmpty(chunkIndexHeader) ||
                string.IsNullOrEmpty(totalChunksHeader) || string.IsNullOrEmpty(fileName))
            {
                return Results.BadRequest(UploadResult.Error("Missing chunk upload headers."));
            }

            // Only parsing happens here. Range rules such as chunkIndex being below totalChunks
            // are left to UploadChunkAsync.
            if (!int.TryParse(chunkIndexHeader, out int chunkIndex) ||
                !int.TryParse(totalChunksHeader, out int totalChunks) ||
                !long.TryParse(fileSizeHeader, out long fileSize))
            {
                return Results.BadRequest(UploadResult.Error("Invalid chunk headers."));
            }

            // The request body is passed straight through, and the service reads it during this
            // call, before the response is written.
            var result = await uploadService.UploadChunkAsync(
                uploadId, chunkIndex, totalChunks, fileName, fileSize, context.Request.Body);
            return Results.Ok(new { chunkIndex, ok = result.Success, error = result.ErrorMessage });
        });

        // Final step of the chunked protocol: the JSON body names the upload id, file name and
        // chunk count, and the service assembles the stored chunks into one file. RelativePath is
        // sanitized here because this route has no form to pass to ReadRelativePath.
        group.MapPost("/chunk/complete", async (HttpContext context, IUploadService uploadService) =>
        {
            var request = await context.Request.ReadFromJsonAsync<ChunkCompleteRequest>();
            // A body consisting of the JSON literal null deserializes to null and is answered with
            // 400.
            if (request == null)
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }

            var result = await uploadService.CompleteChunkedUploadAsync(
                request.UploadId, request.FileName, request.TotalChunks,
                RelativeUploadPath.Sanitize(request.RelativePath));

            return result.Success ? Results.Ok(result) : Results.BadRequest(result);
        });

        // Resume probe for the chunked protocol. The id must pass UploadSessionId.IsValid before
        // it reaches the service. A null from GetChunkStatusAsync means the upload is unknown and
        // is answered as found = false with an empty list rather than 404, so the client always
        // gets one response shape.
        group.MapGet("/chunk/status", async (HttpContext context, IUploadService uploadService) =>
        {
            var uploadId = context.Request.Query["uploadId"].FirstOrDefault();
            if (string.IsNullOrEmpty(uploadId) || !UploadSessionId.IsValid(uploadId))
            {
                return Results.BadRequest(UploadResult.Error("Missing or invalid uploadId."));
            }

            var present = await uploadService.GetChunkStatusAsync(uploadId);
            if (present is null)
            {
                return Results.Ok(new { found = false, parts = Array.Empty<object>() });
            }

            // present maps part number to stored size, and entries are sorted by number. For
            // example, stored parts {2, 0, 1} come back as 0, 1, 2 with their sizes, and the
            // client can compare that list with what it meant to send.
            return Results.Ok(new
            {
                found = true,
                parts = present
                    .OrderBy(c => c.Key)
                    .Select(c => new { partNumber = c.Key, size = c.Value })
                    .ToArray()
            });
        });

        group.MapGet("/progress/{uploadId}", (string uploadId, IUploadProgressService progressService) =>
        {
            // A plain synchronous lookup; an unknown id answers 404 and a known one returns the
            // progress object as JSON.
            var info = progressService.Get(uploadId);
            return info is null ? Results.NotFound() : Results.Ok(info);
        });

        // The :guid constraint keeps non-GUID segments from matching this route. Authorization
        // runs before the lookup, so GetFileInfoAsync is never reached for a denied caller.
        group.MapGet("/{fileGuid:guid}/info", async (HttpContext http, Guid fileGuid, IUploadService uploadService) =>
        {
            if (!await AuthorizeFile(http, fileGuid, UploadFileAction.Info))
                return Results.NotFound();
            var info = await uploadService.GetFileInfoAsync(fileGuid);
            return info is null ? Results.NotFound() : Results.Ok(info);
        });

        // The info record is loaded first: a missing record answers 404 before OpenFileAsync is
        // called, and the record supplies the content type and the download name.
        group.MapGet("/{fileGuid:guid}/download", async (HttpContext http, Guid fileGuid, IUploadService uploadService) =>
        {
            if (!await AuthorizeFile(http, fileGuid, UploadFileAction.Download))
                return Results.NotFound();
            var info = await uploadService.GetFileInfoAsync(fileGuid);
            if (info is null)
                return Results.NotFound();
            // Opened before the transform decision, so when a transform produces output this
            // stream is disposed explicitly before the bytes are returned.
            var stream = await uploadService.OpenFileAsync(fileGuid);

            // On-the-fly image transformation (optional provider).
            var transformer = http.RequestServices.GetService<IImageTransformer>();
            var query = http.Request.Query;
            bool wantsTransform = ImageTransformRequest.HasTransformParams(query);
            // Transforming happens only when all three conditions hold: a transformer is
            // registered, the query carries transform parameters, and the stored file looks like a
            // raster image by content type or by extension. Transform parameters on a PDF, for
            // instance, are ignored and the original file is streamed.
            if (transformer != null && wantsTransform && IsRasterImage(info.ContentType, info.FileName))
            {
                var (output, outputContentType) = await transformer.TransformAsync(stream, query, info.ContentType);
                // A null output means the transformer produced nothing, and control falls through
                // to streaming the original file.
                if (output is not null)
                {
                    await stream.DisposeAsync();
                    // The content type falls back from the transformer's type, to the stored type,
                    // to application/octet-stream. No download name is passed, so the transformed
                    // bytes go out without a Content-Disposition file name.
                    return Results.Bytes(output, outputContentType ?? info.ContentType ?? "application/octet-stream");
                }
            }

            // Passing info.FileName as the download name adds a Content-Disposition attachment
            // header carrying that name.
            return Results.Stream(stream, info.ContentType ?? "application/octet-stream", info.FileName);
        });

        // Answers 200 as soon as authorization passes. This route does not check beforehand that
        // the file exists.
        group.MapDelete("/{fileGuid:guid}", async (HttpContext http, Guid fileGuid, IUploadService uploadService) =>
        {
            if (!await AuthorizeFile(http, fileGuid, UploadFileAction.Delete))
                return Results.NotFound();
            await uploadService.DeleteFileAsync(fileGuid);
            return Results.Ok();
        });

        // Pre-flight check that runs ValidateFile, the same call the upload and cloud create
        // routes make, without sending any bytes. The answer is always 200; the verdict is in
        // valid and error. A missing name becomes "" and a missing size becomes "0".
        group.MapPost("/validate", (HttpContext context, IUploadService uploadService) =>
        {
            string fileName = context.Request.Headers["X-File-Name"].FirstOrDefault() ?? "";
            string fileSizeHeader = context.Request.Headers["X-File-Size"].FirstOrDefault() ?? "0";
            string? contentType = context.Request.Headers["X-Content-Type"].FirstOrDefault();

            // The parse result is ignored. On failure fileSize is 0, so X-File-Size "abc" is
            // validated as a 0-byte file.
            long.TryParse(fileSizeHeader, out long fileSize);
            string? validationError = uploadService.ValidateFile(fileName, fileSize, contentType);

            return validationError == null
                ? Results.Ok(new { valid = true })
                : Results.Ok(new { valid = false, error = validationError });
        });

        // Cross-file dedup probe. The client asks whether content with this hash already exists.
        // A hit lets the client skip the transfer; a miss falls through to the normal upload path.
        // Gated by the instant-upload option and never creates an entity.
        group.MapGet("/exists", async (HttpContext http, IUploadService uploadService) =>
        {
            // With instant upload disabled, every request answers 404 before any parameter is
            // read.
            if (!options.EnableInstantUpload)
                return Results.NotFound();

            // Trimmed and lowercased so an uppercase hex digest still matches. A missing or
            // unparsable size becomes 0 and is passed to FindByHashAsync as is. The hash must be
            // exactly 64 hex characters, so a 40-character SHA-1 string fails the length test.
            string? hash = http.Request.Query["hash"].FirstOrDefault()?.Trim().ToLowerInvariant();
            long.TryParse(http.Request.Query["size"].FirstOrDefault(), out long size);

            // Reject malformed input up front: a non-sha256 string can never match a stored row,
            // so this is just cheap input hygiene rather than a security boundary.
            if (string.IsNullOrEmpty(hash) || hash.Length != 64 || !hash.All(Uri.IsHexDigit))
                return Results.BadRequest(UploadResult.Error("Invalid hash."));

            var existing = await uploadService.FindByHashAsync(hash, size);
            // Authorization uses the Info action. A found file the caller may not see gets the
            // same response as a miss: exists false, null guid and name, and size 0.
            if (existing is not null && !await AuthorizeFile(http, existing.Guid, UploadFileAction.Info))
                existing = null; // a guessed hash must not reveal that someone else owns the file

            return Results.Ok(new
            {
                exists = existing is not null,
                fileGuid = existing?.Guid,
                name = existing?.FileName,
                size = existing?.FileSize ?? 0L
            });
        });

        // Starts an S3 multipart upload after three gates, checked in this order: signing
        // authorization (403), a registered IS3Signer (501), then the file name and ValidateFile
        // checks (400). The declared FileSize is validated here, before any upload id exists.
        group.MapPost("/s3/create", async (HttpContext http, S3CreateRequest request, IServiceProvider sp, IUploadService uploadService, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "s3/create"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            var signer = sp.GetService<IS3Signer>();
            if (signer == null)
            {
                return Results.Json(UploadResult.Error("S3 signer not registered. Call services.AddSingleton<IS3Signer, ...> at startup."), statusCode: StatusCodes.Status501NotImplemented);
            }
            if (string.IsNullOrEmpty(request.FileName))
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }
            var error = uploadService.ValidateFile(request.FileName, request.FileSize, request.ContentType);
            if (error != null)
            {
                return Results.BadRequest(UploadResult.Error(error));
            }

            try
            {
                var result = await signer.CreateMultipartUploadAsync(request, ct);
                // When the token service is registered, the token binds the new UploadId, Key and
                // declared size, and later calls send it back in X-Upload-Session. Without the
                // service uploadToken is null, and the follow-up s3 routes pass only while
                // RequireSignedCloudSessions is off.
                var uploadToken = sp.GetService<CloudUploadSessionTokenService>()?.Issue(result.UploadId, result.Key, request.FileSize);
                return Results.Ok(new { uploadId = result.UploadId, key = result.Key, uploadToken });
            }
            catch (Exception ex)
            {
                // Signer failures become 500 through OperationFailed, so unless VerboseErrors is
                // on, the client gets only the correlation reference.
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Presigns upload URLs for a batch of part numbers. The session check runs before
        // validation, so the token's UploadId and Key have already replaced the body's values by
        // the time they are tested for emptiness.
        group.MapPost("/s3/sign", async (HttpContext http, S3SignRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "s3/sign"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Copied into locals because properties cannot be passed by ref. The possibly replaced
            // values are written back into request before the signer sees it.
            string uploadId = request.UploadId, key = request.Key;
            if (!TryValidateCloudSession(http, ref uploadId, ref key, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.Key = key;
            var signer = sp.GetService<IS3Signer>();
            if (signer == null)
            {
                return Results.Json(UploadResult.Error("S3 signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            }
            // The pattern rejects an empty array and arrays longer than 10,000 entries: 10,001
            // part numbers get 400, while 10,000 pass. A null array matches neither pattern and is
            // caught by the next check instead.
            if (request.PartNumbers is { Length: > 10_000 } or { Length: 0 })
            {
                return Results.BadRequest(UploadResult.Error("partNumbers must contain between 1 and 10000 entries."));
            }
            if (string.IsNullOrEmpty(request.UploadId) || string.IsNullOrEmpty(request.Key) || request.PartNumbers == null)
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }

            try
            {
                var result = await signer.SignPartsAsync(request, ct);
                return Results.Ok(new { urls = result.Urls });
            }
            catch (Exception ex)
            {
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Lists the parts already stored for an existing multipart upload so a client can resume it.
        group.MapPost("/s3/list-parts", async (HttpContext http, S3ListPartsRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "s3/list-parts"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Same token-over-body substitution as in /s3/sign, applied before the ids are checked
            // for emptiness.
            string uploadId = request.UploadId, key = request.Key;
            if (!TryValidateCloudSession(http, ref uploadId, ref key, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.Key = key;
            var signer = sp.GetService<IS3Signer>();
            if (signer == null)
            {
                return Results.Json(UploadResult.Error("S3 signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            }
            if (string.IsNullOrEmpty(request.UploadId) || string.IsNullOrEmpty(request.Key))
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }

            try
            {
                // A null from ListPartsAsync means the upload is unknown. It is answered like
                // /chunk/status, with found = false and an empty list, rather than as an error.
                var result = await signer.ListPartsAsync(request, ct);
                if (result == null)
                {
                    return Results.Ok(new { found = false, parts = Array.Empty<object>() });
                }

                // Parts are sorted by number, and each ETag goes through S3ETag.Normalize, the
                // same call /s3/complete applies to incoming parts. A list read here and sent back
                // to complete therefore passes through one consistent normalization.
                return Results.Ok(new
                {
                    found = true,
                    parts = result.Parts
                        .OrderBy(p => p.PartNumber)
                        .Select(p => new
                        {
                            partNumber = p.PartNumber,
                            size = p.Size,
                            etag = S3ETag.Normalize(p.ETag)
                        })
                        .ToArray()
                });
            }
            catch (Exception ex)
            {
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Completes the multipart upload and returns the stored file's guid, name, size and
        // location from the signer. Parts must be non-null; an empty list is still passed to the
        // signer.
        group.MapPost("/s3/complete", async (HttpContext http, S3CompleteRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "s3/complete"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            string uploadId = request.UploadId, key = request.Key;
            if (!TryValidateCloudSession(http, ref uploadId, ref key, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.Key = key;
            var signer = sp.GetService<IS3Signer>();
            if (signer == null)
            {
                return Results.Json(UploadResult.Error("S3 signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            }
            if (string.IsNullOrEmpty(request.UploadId) || string.IsNullOrEmpty(request.Key) || request.Parts == null)
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }
            // The ETags are rewritten in place on the request object before the signer is called.
            foreach (var p in request.Parts)
                p.ETag = S3ETag.Normalize(p.ETag);

            try
            {
                var result = await signer.CompleteMultipartUploadAsync(request, ct);
                return Results.Ok(new { ok = true, fileGuid = result.FileGuid, name = result.FileName, size = result.FileSize, url = result.Location });
            }
            catch (Exception ex)
            {
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // Cancels an S3 multipart upload. The gates run in the same order as sign and complete:
        // authorization, session token, signer, then non-empty ids.
        group.MapPost("/s3/abort", async (HttpContext http, S3AbortRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "s3/abort"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            string uploadId = request.UploadId, key = request.Key;
            if (!TryValidateCloudSession(http, ref uploadId, ref key, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.Key = key;
            var signer = sp.GetService<IS3Signer>();
            if (signer == null)
            {
                return Results.Json(UploadResult.Error("S3 signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            }
            if (string.IsNullOrEmpty(request.UploadId) || string.IsNullOrEmpty(request.Key))
            {
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            }

            try
            {
                await signer.AbortMultipartUploadAsync(request, ct);
                return Results.Ok(new { ok = true });
            }
            catch (Exception ex)
            {
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // ===== Azure Blob block-list cloud parts adapter =====
        group.MapPost("/azure/create", async (HttpContext http, AzureCreateRequest request, IServiceProvider sp, IUploadService uploadService, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "azure/create"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Azure create follows the same gates as /s3/create: authorization, a registered
            // signer, a file name, then ValidateFile on the declared size and type.
            var signer = sp.GetService<IAzureSigner>();
            if (signer == null)
                return Results.Json(UploadResult.Error("Azure signer not registered. Call services.AddSingleton<IAzureSigner, ...> at startup."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.FileName))
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            var error = uploadService.ValidateFile(request.FileName, request.FileSize, request.ContentType);
            if (error != null) return Results.BadRequest(UploadResult.Error(error));
            try
            {
                var result = await signer.CreateUploadAsync(request, ct);
                // Azure uploads are identified by upload id alone, so the token is issued with an
                // empty key. The client receives blobUrl and blockIdPrefix exactly as the signer
                // returned them.
                var uploadToken = sp.GetService<CloudUploadSessionTokenService>()?.Issue(result.UploadId, string.Empty, request.FileSize);
                return Results.Ok(new { uploadId = result.UploadId, blobUrl = result.BlobUrl, blockIdPrefix = result.BlockIdPrefix, uploadToken });
            }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        });

        group.MapPost("/azure/complete", async (HttpContext http, AzureCompleteRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "azure/complete"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Only the upload id is taken from the token; the key slot is filled into a local that
            // is then dropped.
            string uploadId = request.UploadId, unused = string.Empty;
            if (!TryValidateCloudSession(http, ref uploadId, ref unused, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            // Commits the Azure upload once the id is non-empty; this route performs no part-list
            // check of its own.
            var signer = sp.GetService<IAzureSigner>();
            if (signer == null) return Results.Json(UploadResult.Error("Azure signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.UploadId)) return Results.BadRequest(UploadResult.Error("Invalid request."));
            try
            {
                var result = await signer.CompleteUploadAsync(request, ct);
                return Results.Ok(new { ok = true, fileGuid = result.FileGuid, name = result.FileName, size = result.FileSize, url = result.Location });
            }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        });

        group.MapPost("/azure/abort", async (HttpContext http, AzureAbortRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "azure/abort"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Same handling as /azure/complete: the token may replace the upload id, and the key
            // slot is dropped.
            string uploadId = request.UploadId, unused = string.Empty;
            if (!TryValidateCloudSession(http, ref uploadId, ref unused, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            var signer = sp.GetService<IAzureSigner>();
            if (signer == null) return Results.Json(UploadResult.Error("Azure signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.UploadId)) return Results.BadRequest(UploadResult.Error("Invalid request."));
            try { await signer.AbortUploadAsync(request, ct); return Results.Ok(new { ok = true }); }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        });

        // ===== Google Cloud Storage resumable cloud parts adapter =====
        // Also mounted as /gcs/initiate.
        Delegate gcsCreateHandler = async (HttpContext http, GcsCreateRequest request, IServiceProvider sp, IUploadService uploadService, CancellationToken ct) =>
        {
            // One delegate serves two paths, so the authorization operation name is "gcs/create"
            // whichever of the two paths was called.
            if (!await AuthorizeSigning(http, "gcs/create"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            var signer = sp.GetService<IGcsSigner>();
            if (signer == null)
                return Results.Json(UploadResult.Error("GCS signer not registered. Call services.AddSingleton<IGcsSigner, ...> at startup."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.FileName))
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            var error = uploadService.ValidateFile(request.FileName, request.FileSize, request.ContentType);
            if (error != null) return Results.BadRequest(UploadResult.Error(error));
            try
            {
                var result = await signer.CreateUploadAsync(request, ct);
                // For GCS the object name fills the token's key slot, so /gcs/sign and
                // /gcs/complete can recover both the upload id and the object name from it.
                var uploadToken = sp.GetService<CloudUploadSessionTokenService>()?.Issue(result.UploadId, result.ObjectName, request.FileSize);
                // sessionUri is the value that /gcs/sign later expects in SessionUri, where it is
                // checked by IsGcsSessionUri.
                return Results.Ok(new { uploadId = result.UploadId, sessionUri = result.SessionUri, objectName = result.ObjectName, uploadToken });
            }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        };
        group.MapPost("/gcs/create", gcsCreateHandler);
        group.MapPost("/gcs/initiate", gcsCreateHandler);

        group.MapPost("/gcs/sign", async (HttpContext http, GcsSignRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "gcs/sign"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // The token supplies the upload id and object name, but SessionUri still comes from
            // the body. It is therefore checked with IsGcsSessionUri before the signer receives
            // it.
            string uploadId = request.UploadId, objectName = request.ObjectName;
            if (!TryValidateCloudSession(http, ref uploadId, ref objectName, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.ObjectName = objectName;
            var signer = sp.GetService<IGcsSigner>();
            if (signer == null) return Results.Json(UploadResult.Error("GCS signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            if (!IsGcsSessionUri(request.SessionUri))
                return Results.BadRequest(UploadResult.Error("sessionUri must be an https googleapis.com upload session URI."));
            if (string.IsNullOrEmpty(request.SessionUri))
                return Results.BadRequest(UploadResult.Error("Invalid request."));
            try
            {
                var result = await signer.SignChunkAsync(request, ct);
                return Results.Ok(new { url = result.Url });
            }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        });

        // Also mounted as /gcs/finalize.
        Delegate gcsCompleteHandler = async (HttpContext http, GcsCompleteRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            // As with create, one delegate serves two paths, and authorization is asked for
            // "gcs/complete" on both.
            if (!await AuthorizeSigning(http, "gcs/complete"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            string uploadId = request.UploadId, objectName = request.ObjectName;
            if (!TryValidateCloudSession(http, ref uploadId, ref objectName, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            request.ObjectName = objectName;
            var signer = sp.GetService<IGcsSigner>();
            if (signer == null) return Results.Json(UploadResult.Error("GCS signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.UploadId)) return Results.BadRequest(UploadResult.Error("Invalid request."));
            try
            {
                var result = await signer.CompleteUploadAsync(request, ct);
                return Results.Ok(new { ok = true, fileGuid = result.FileGuid, name = result.FileName, size = result.FileSize, url = result.Location });
            }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        };
        group.MapPost("/gcs/complete", gcsCompleteHandler);
        group.MapPost("/gcs/finalize", gcsCompleteHandler);

        group.MapPost("/gcs/abort", async (HttpContext http, GcsAbortRequest request, IServiceProvider sp, CancellationToken ct) =>
        {
            if (!await AuthorizeSigning(http, "gcs/abort"))
                return Results.Json(UploadResult.Error("Not authorized to request a signature."), statusCode: StatusCodes.Status403Forbidden);
            // Cancels a GCS resumable upload. Only the upload id can be replaced by the token; the
            // key slot is dropped.
            string uploadId = request.UploadId, unused = string.Empty;
            if (!TryValidateCloudSession(http, ref uploadId, ref unused, out _))
                return Results.Json(UploadResult.Error("A valid upload session token is required."), statusCode: StatusCodes.Status403Forbidden);
            request.UploadId = uploadId;
            var signer = sp.GetService<IGcsSigner>();
            if (signer == null) return Results.Json(UploadResult.Error("GCS signer not registered."), statusCode: StatusCodes.Status501NotImplemented);
            if (string.IsNullOrEmpty(request.UploadId)) return Results.BadRequest(UploadResult.Error("Invalid request."));
            try { await signer.AbortUploadAsync(request, ct); return Results.Ok(new { ok = true }); }
            catch (Exception ex) { return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError); }
        });

        // Fetches a remote http or https URL through the named "CoreUploadImport" client and
        // stores it with UploadFileAsync. It has two reply modes: a line-by-line progress stream
        // when the Accept header asks for one, otherwise a single JSON result once the import
        // finishes.
        group.MapPost("/import-url", async (UrlImportRequest req, HttpContext ctx,
        IHttpClientFactory httpFactory, IUploadService uploadService, CancellationToken ct) =>
        {
            if (req is null || string.IsNullOrEmpty(req.Url))
                return Results.BadRequest(UploadResult.Error("url required"));

            if (!Uri.TryCreate(req.Url, UriKind.Absolute, out var srcUrl) ||
                (srcUrl.Scheme != Uri.UriSchemeHttp && srcUrl.Scheme != Uri.UriSchemeHttps))
                return Results.BadRequest(UploadResult.Error("Only http/https URLs allowed."));

            // All Accept values are joined into one string. Either "application/x-ndjson" or
            // "text/event-stream" selects streaming mode, and both receive the same
            // application/x-ndjson lines.
            string acceptHdr = ctx.Request.Headers.Accept.ToString();
            if (acceptHdr.Contains("application/x-ndjson", StringComparison.OrdinalIgnoreCase)
                || acceptHdr.Contains("text/event-stream", StringComparison.OrdinalIgnoreCase))
            {
                // Writes one JSON line and flushes it so each event reaches the client right away.
                // Any write or flush error is swallowed, so reporting from inside the progress
                // callback never throws into the upload; a lost client only misses events.
                async ValueTask WriteEvt(object evt)
                {
                    byte[] line = JsonNewline(evt);
                    try
                    {
                        await ctx.Response.Body.WriteAsync(line, ct);
                        await ctx.Response.Body.FlushAsync(ct);
                    }
                    catch
                    {
                    }
                }

                // The status and headers are set before the first write because they go out with
                // the first body bytes and cannot change afterwards. From here on, upstream
                // failures are reported as "error" events inside a 200 response.
                ctx.Response.StatusCode = StatusCodes.Status200OK;
                ctx.Response.ContentType = "application/x-ndjson";
                ctx.Response.Headers["Cache-Control"] = "no-store";
                ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";

                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the remote
                    // body is streamed into the upload instead of being buffered first. The client
                    // and the response are disposed at the end of the try block.
                    using var importClient = httpFactory.CreateClient("CoreUploadImport");
                    using var webResp = await importClient.GetAsync(srcUrl,
                        HttpCompletionOption.ResponseHeadersRead, ct);
                    // A non-2xx upstream status becomes an error event carrying the number, e.g.
                    // "Upstream HTTP 404".
                    if (!webResp.IsSuccessStatusCode)
                    {
                        await WriteEvt(new { type = "error", error = $"Upstream HTTP {(int)webResp.StatusCode}" });
                        return Results.Empty;
                    }

                    string fileName = string.IsNullOrEmpty(req.FileName)
                        ? Path.GetFileName(srcUrl.LocalPath)
                        : req.FileName;
                    if (string.IsNullOrEmpty(fileName))
                        fileName = "remote-file";

                    // An explicit content type in the request wins. Otherwise the upstream
                    // MediaType is used, which drops parameters such as charset.
                    string? contentType = req.ContentType ?? webResp.Content.Headers.ContentType?.MediaType;
                    // A missing Content-Length becomes 0. That 0 is reported as size and total and
                    // passed to UploadFileAsync as the declared length.
                    long webLen = webResp.Content.Headers.ContentLength ?? 0;
                    await WriteEvt(new { type = "started", fileName, size = webLen });

                    // Captured by the progress callback, which updates this local each time it
                    // emits an event.
                    long lastEmit = Environment.TickCount64;
                    await using var remote = await webResp.Content.ReadAsStreamAsync(ct);
                    await using var progressStream = new ProgressReportingStream(remote, async (loaded, cancel) =>
                    {
                        // throttle to ~250 ms so events stay cheap on big files
                        long now = Environment.TickCount64;
                        // Trace: with lastEmit 1000, a read at 1100 emits nothing, and a read at
                        // 1300 emits and sets lastEmit to 1300. The equality test lets the final
                        // event through regardless of timing. When webLen is 0 because the length
                        // is unknown, that test cannot match once bytes have been read, so the end
                        // shows up only as the "complete" event.
                        if (now - lastEmit > 250 || loaded == webLen)
                        {
                            lastEmit = now;
                            await WriteEvt(new { type = "progress", loaded, total = webLen });
                        }
                    });

                    // progressStream wraps the remote body so the callback fires as
                    // UploadFileAsync reads. ct is bound to the request-aborted token, so a client
                    // disconnect cancels both the fetch and the upload.
                    var importRes = await uploadService.UploadFileAsync(
                        progressStream, fileName, webLen, contentType, ct);

                    // Written after UploadFileAsync returns, whether or not it succeeded.
                    // Service-level failures arrive as success = false with an error message, not
                    // as an "error" event.
                    await WriteEvt(new
                    {
                        type = "complete",
                        success = importRes.Success,
                        fileGuid = importRes.FileGuid,
                        name = importRes.FileName,
                        size = importRes.FileSize,
                        error = importRes.ErrorMessage
                    });
                }
                catch (OperationCanceledException)
                {
                    // Client disconnected; stop quietly.
                }
                catch (Exception ex)
                {
                    // Other failures, including HttpClient errors during the fetch, are reported
                    // as an error event that carries ex.Message.
                    await WriteEvt(new { type = "error", error = ex.Message });
                }

                // The body has already been written, so Results.Empty adds nothing further to the
                // response.
                return Results.Empty;
            }

            try
            {
                using var importClient = httpFactory.CreateClient("CoreUploadImport");
                using var webResp = await importClient.GetAsync(srcUrl,
                    HttpCompletionOption.ResponseHeadersRead, ct);
                // A non-2xx upstream status throws HttpRequestException here, and the catch below
                // turns it into a 500 through OperationFailed.
                webResp.EnsureSuccessStatusCode();

                string fileName = string.IsNullOrEmpty(req.FileName)
                    ? Path.GetFileName(srcUrl.LocalPath)
                    : req.FileName;
                if (string.IsNullOrEmpty(fileName))
                    fileName = "remote-file";

                string? contentType = req.ContentType ?? webResp.Content.Headers.ContentType?.MediaType;
                long webContentLen = webResp.Content.Headers.ContentLength ?? 0;

                await using var webStream = await webResp.Content.ReadAsStreamAsync(ct);
                var res = await uploadService.UploadFileAsync(webStream, fileName, webContentLen, contentType, ct);
                // Same status mapping as /upload: 200 or 400, each with the UploadResult.
                return res.Success ? Results.Ok(res) : Results.BadRequest(res);
            }
            catch (Exception ex)
            {
                return Results.Json(OperationFailed(ex, "Upload operation"), statusCode: StatusCodes.Status500InternalServerError);
            }
        });

        // ===== TUS 1.0 resumable protocol =====
        group.MapMethods("/tus", new[] { "OPTIONS" }, (HttpResponse response) =>
        {
            // TUS discovery. The extensions and checksum algorithms advertised here match the
            // routes below: POST for creation, DELETE for termination, and the Upload-Checksum
            // handling in PATCH for sha1 and sha256.
            response.Headers["Tus-Resumable"] = "1.0.0";
            response.Headers["Tus-Version"] = "1.0.0";
            response.Headers["Tus-Extension"] = "creation,termination,checksum";
            response.Headers["Tus-Checksum-Algorithm"] = "sha1,sha256";
            // Tus-Max-Size is sent only when a positive maximum is configured; 0 or less
            // advertises no limit.
            if (options.MaxFileSizeBytes > 0)
                response.Headers["Tus-Max-Size"] = options.MaxFileSizeBytes.ToString();
            return Results.StatusCode(StatusCodes.Status204NoContent);
        });

        group.MapPost("/tus", async (HttpContext ctx, TusStorage storage, IUploadService uploadService, CancellationToken ct) =>
        {
            // Only the exact value "1.0.0" is accepted. A missing or different version gets 412.
            if (ctx.Request.Headers["Tus-Resumable"] != "1.0.0")
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
            // Upload-Length must be present and 0 or more. A missing header fails the parse and
            // gets 400.
            if (!long.TryParse(ctx.Request.Headers["Upload-Length"], out long uploadLength) || uploadLength < 0)
                return Results.BadRequest();

            // Values come back base64-decoded and keys are matched case-insensitively, so a
            // "FileName" key also fills fileName.
            var metadata = ParseTusMetadata(ctx.Request.Headers["Upload-Metadata"]);
            metadata.TryGetValue("filename", out string? fileName);
            metadata.TryGetValue("filetype", out string? fileType);

            // Validate the *declared* size up front rather than after assembly — TUS clients
            // declare Upload-Length before sending a single byte.
            string? validationError = uploadService.ValidateFile(fileName ?? "", uploadLength, fileType);
            // The response is 400 with the validation message as plain text. It comes before
            // CreateSessionAsync, so no session exists that would need cleanup.
            if (validationError != null)
            {
                ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                return Results.Text(validationError, contentType: null, statusCode: StatusCodes.Status400BadRequest);
            }

            // The returned id is the path segment the client uses afterwards for HEAD, PATCH and
            // DELETE.
            string id = await storage.CreateSessionAsync(uploadLength, fileName, fileType, ct);
            // Location is a path that includes PathBase and the prefix. With PathBase "/app",
            // prefix "/api/upload" and id "abc", it is "/app/api/upload/tus/abc".
            string locationPath = (ctx.Request.PathBase.Add(prefix).Value ?? prefix).TrimEnd('/') + "/tus/" + id;
            ctx.Response.Headers["Location"] = locationPath;
            ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
            ctx.Response.Headers["Cache-Control"] = "no-store";
            return Results.StatusCode(StatusCodes.Status201Created);
        });

        group.MapMethods("/tus/{id}", new[] { "HEAD" }, async (string id, HttpContext ctx, TusStorage storage, CancellationToken ct) =>
        {
            if (ctx.Request.Headers["Tus-Resumable"] != "1.0.0")
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);

            var meta = await storage.GetMetaAsync(id, ct);
            // A negative offset means storage has no offset for this id. Either that or missing
            // metadata answers 404.
            long offset = storage.GetOffset(id);
            if (meta == null || offset < 0)
                return Results.NotFound();

            // Upload-Offset tells the client where to resume PATCHing. no-store stops caches from
            // serving an old offset on a later HEAD.
            ctx.Response.Headers["Upload-Offset"] = offset.ToString();
            ctx.Response.Headers["Upload-Length"] = meta.UploadLength.ToString();
            ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
            ctx.Response.Headers["Cache-Control"] = "no-store";
            return Results.Ok();
        });

        group.MapPatch("/tus/{id}", async (string id, HttpContext ctx, TusStorage storage, IUploadService uploadService, CancellationToken ct) =>
        {
            if (ctx.Request.Headers["Tus-Resumable"] != "1.0.0")
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
            // The comparison is exact, ignoring case only. A Content-Type with parameters, such as
            // "application/offset+octet-stream; charset=x", is not equal and gets 415.
            if (!string.Equals(ctx.Request.ContentType, "application/offset+octet-stream", StringComparison.OrdinalIgnoreCase))
                return Results.StatusCode(StatusCodes.Status415UnsupportedMediaType);

            var meta = await storage.GetMetaAsync(id, ct);
            if (meta == null)
                return Results.NotFound();
            // The client's offset is only parsed here. Whether it matches the stored offset is
            // left to the append call.
            if (!long.TryParse(ctx.Request.Headers["Upload-Offset"], out long offset) || offset < 0)
                return Results.BadRequest();

            // Optional chunk integrity check (Upload-Checksum per TUS checksum extension).
            string? checksumAlgorithm = null;
            byte[]? expectedChecksum = null;
            // The expected format is "<algorithm> <base64 digest>".
            var checksumHeader = ctx.Request.Headers["Upload-Checksum"].FirstOrDefault();
            if (!string.IsNullOrEmpty(checksumHeader))
            {
                var parts = checksumHeader.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                // Without a space the split yields a single part, so algoToken is "" and a bare
                // "sha256" is rejected as unsupported. Algorithm names are lowercased first, so
                // "SHA256 ..." is accepted.
                string algoToken = parts.Length == 2 ? parts[0].ToLowerInvariant() : "";
                if (algoToken is not ("sha1" or "sha256"))
                {
                    ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                    return Results.Text("Unsupported checksum algorithm.", contentType: null, statusCode: StatusCodes.Status400BadRequest);
                }
                try
                {
                    // Only base64 decoding happens here; the digest bytes go to
                    // AppendWithChecksumAsync unchanged.
                    expectedChecksum = Convert.FromBase64String(parts[1]);
                }
                catch (FormatException)
                {
                    ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                    return Results.Text("Malformed Upload-Checksum header.", contentType: null, statusCode: StatusCodes.Status400BadRequest);
                }
                checksumAlgorithm = algoToken;
            }

            long newOffset;
            try
            {
                // expectedChecksum is set whenever checksumAlgorithm is, which is what the
                // null-forgiving operator relies on. Both append calls return the offset after the
                // appended bytes.
                newOffset = checksumAlgorithm != null
                    ? await storage.AppendWithChecksumAsync(id, offset, ctx.Request.Body, checksumAlgorithm, expectedChecksum!, ct)
                    : await storage.AppendAsync(id, offset, ctx.Request.Body, ct);
            }
            catch (TusStorage.TusChecksumMismatchException ex)
            {
                ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                // 460 is the status the TUS checksum extension uses for a checksum mismatch.
                // StatusCodes has no constant for it, so it is written as a literal.
                return Results.Text(ex.Message, contentType: null, statusCode: 460);
            }
            catch (InvalidOperationException ex)
            {
                ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                // An InvalidOperationException from either append call is answered 409 with its
                // message.
                return Results.Text(ex.Message, contentType: null, statusCode: StatusCodes.Status409Conflict);
            }

            // Once the declared length is reached, hand the file to the normal upload pipeline
            // and clean up the TUS temp file either way.
            if (newOffset == meta.UploadLength)
            {
                try
                {
                    // The await using scope ends with the try block, so this read stream is
                    // disposed before the finally block calls Abort.
                    await using var fs = storage.OpenForRead(id);
                    // The name and type come from creation metadata, with the name defaulting to
                    // "upload.bin". With a declared length of 1000, a PATCH ending at 600 skips
                    // this block and one ending at 1000 enters it. A service failure answers 400
                    // with its message instead of the usual 204.
                    var result = await uploadService.UploadFileAsync(fs, meta.FileName ?? "upload.bin", meta.UploadLength, meta.ContentType, ct);
                    if (!result.Success)
                    {
                        ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
                        return Results.Text(result.ErrorMessage, contentType: null, statusCode: StatusCodes.Status400BadRequest);
                    }
                }
                finally
                {
                    storage.Abort(id);
                }
            }

            // Intermediate PATCHes and the one that completes the upload both end here with 204
            // and the new offset.
            ctx.Response.Headers["Upload-Offset"] = newOffset.ToString();
            ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
            ctx.Response.Headers["Cache-Control"] = "no-store";
            return Results.StatusCode(StatusCodes.Status204NoContent);
        });

        // Termination: after the version check, Abort runs and 204 is returned without checking
        // whether the id existed.
        group.MapDelete("/tus/{id}", (string id, HttpContext ctx, TusStorage storage) =>
        {
            if (ctx.Request.Headers["Tus-Resumable"] != "1.0.0")
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
            storage.Abort(id);
            ctx.Response.Headers["Tus-Resumable"] = "1.0.0";
            return Results.StatusCode(StatusCodes.Status204NoContent);
        });

        return group;
    }

    /// <summary>Parses a TUS 1.0 Upload-Metadata header: comma-separated "key base64value" pairs.</summary>
    private static Dictionary<string, string> ParseTusMetadata(string? header)
    {
        // Case-insensitive keys, matching the "filename" and "filetype" lookups in POST /tus.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(header))
            return result;
        // Each comma-separated pair is split at its first space. A key with no value maps to "", a
        // value that is not valid base64 is kept as raw text, and a repeated key overwrites the
        // earlier one.
        foreach (var part in header.Split(','))
        {
            var t = part.Trim();
            if (t.Length == 0) continue;
            int sp = t.IndexOf(' ');
            if (sp < 0) { result[t] = ""; continue; }
            string key = t[..sp];
            string b64 = t[(sp + 1)..];
            try
            {
                // Decoded bytes are read as UTF-8 text.
                result[key] = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch { result[key] = b64; }
        }
        return result;
    }

    /// <summary>
    /// Accepts only absolute https URIs whose host is storage.googleapis.com or ends in
    /// ".googleapis.com", compared without regard to case. Bare "googleapis.com" fails both tests,
    /// and null, blank or relative input returns false.
    /// </summary>
    static bool IsGcsSessionUri(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            return false;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttps)
            return false;
        string host = parsed.Host;
        return host.Equals("storage.googleapis.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".googleapis.com", StringComparison.OrdinalIgnoreCase);
    }

    ///<summary>"image/jpeg" / "image/png" / ... or a known image extension.</summary>
    static bool IsRasterImage(string? contentType, string? fileName) =>
        (contentType ?? string.Empty).ToLowerInvariant() is "image/jpeg" or "image/png" or "image/gif" or "image/bmp" or "image/webp"
        || (Path.GetExtension(fileName ?? string.Empty) ?? string.Empty).ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp";


    /// <summary>
    /// Extracts the optional folder-upload relative path, preferring the
    /// multipart field and falling back to a URL-encoded request header.
    /// </summary>
    private static string? ReadRelativePath(HttpContext context, IFormCollection form)
    {
        // The form field wins when it is non-empty, and the header is read only otherwise. The
        // header is percent-decoded, e.g. "photos%2Fsummer" becomes "photos/summer"; a decode
        // failure leaves null.
        string? relativePath = form["relativePath"].FirstOrDefault();
        if (string.IsNullOrEmpty(relativePath))
        {
            string? encoded = context.Request.Headers["X-Upload-Relative-Path"].FirstOrDefault();
            if (!string.IsNullOrEmpty(encoded))
            {
                try { relativePath = Uri.UnescapeDataString(encoded); }
                catch (UriFormatException) { relativePath = null; }
            }
        }

        // Both sources, and the case where neither is present, go through Sanitize before the
        // value is returned.
        return RelativeUploadPath.Sanitize(relativePath);
    }

    /// <summary>
    /// Optional per-file authorization gate. Without a registered handler every request is
    /// allowed; a denied file answers 404 exactly like a nonexistent one.
    /// </summary>
    internal static async ValueTask<bool> AuthorizeFile(HttpContext http, Guid fileGuid, UploadFileAction action)
    {
        // Resolved per request from RequestServices, so a scoped handler can be registered. The
        // request-aborted token is passed so a disconnect can cancel the check.
        IUploadAuthorizationHandler? auth = http.RequestServices.GetService<IUploadAuthorizationHandler>();
        if (auth is null) return true;
        return await auth.AuthorizeAsync(http, fileGuid, action, http.RequestAborted);
    }

    /// <summary>
    /// Signing counterpart of AuthorizeFile for the cloud routes. The operation string names the
    /// route, such as "s3/sign", or "gcs/create" for both create paths. Without a registered
    /// handler every signing request is allowed.
    /// </summary>
    internal static async ValueTask<bool> AuthorizeSigning(HttpContext http, string operation)
    {
        IUploadAuthorizationHandler? auth = http.RequestServices.GetService<IUploadAuthorizationHandler>();
        if (auth is null) return true;
        return await auth.AuthorizeSigningAsync(http, operation, http.RequestAborted);
    }

    /// <summary>
    /// Serializes with default System.Text.Json settings, so property names keep their declared
    /// casing (type, loaded, total), and appends "\n" so each event is one NDJSON line.
    /// </summary>
    internal static byte[] JsonNewline(object evt) =>
        System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(evt) + "\n");

    /// <summary>Client URL request body for streaming remote → local uploads.</summary>
    public class UrlImportRequest
    {
        /// <summary>
        /// Bound from the JSON body of /import-url. An empty Url is rejected with 400. FileName and
        /// ContentType, when set, override the name taken from the URL path and the upstream
        /// content type.
        /// </summary>
        public string Url { get; set; } = string.Empty;
        public string? FileName { get; set; }
        public string? ContentType { get; set; }
    }

    /// <summary>
    /// Body of /chunk/complete, read with ReadFromJsonAsync. TotalChunks is 0 when omitted, and
    /// RelativePath is sanitized before use.
    /// </summary>
    private class ChunkCompleteRequest
    {
        public string UploadId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public int TotalChunks { get; set; }
        public string? RelativePath { get; set; }
    }
}
