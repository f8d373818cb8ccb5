using CoreUpload.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CoreUpload.Services;

/// <summary>
/// Deletes chunk parts and TUS sessions left under <c>TempDirectory</c> longer than
/// <c>TempFileExpiry</c>.
/// </summary>
public class TempFileCleanupService : BackgroundService
{
    private readonly CoreUploadOptions _options;
    private readonly string _root;
    private readonly ILogger<TempFileCleanupService> _logger;

    public TempFileCleanupService(IOptions<CoreUploadOptions> options, IHostEnvironment environment, ILogger<TempFileCleanupService> logger)
    {
        _options = options.Value;
        _root = Path.Combine(environment.ContentRootPath, _options.TempDirectory);
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // One sweep per expiry period, but at least every five minutes and at most every second.
        var period = TimeSpan.FromTicks(Math.Clamp(_options.TempFileExpiry.Ticks, TimeSpan.TicksPerSecond, TimeSpan.FromMinutes(5).Ticks));
        using var timer = new PeriodicTimer(period);
        do
        {
            Sweep(DateTime.UtcNow - _options.TempFileExpiry);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    private void Sweep(DateTime cutoff)
    {
        if (!Directory.Exists(_root))
            return;
        try
        {
            // Folders are picked before their files go, since deleting a file touches its folder.
            var staleDirs = new DirectoryInfo(_root).EnumerateDirectories("*", SearchOption.AllDirectories)
                .Where(d => d.LastWriteTimeUtc < cutoff)
                .OrderByDescending(d => d.FullName.Length)
                .ToList();
            foreach (var file in new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                if (file.LastWriteTimeUtc < cutoff)
                    file.Delete();
            }
            // Deepest first, so a folder emptied above can go too.
            foreach (var dir in staleDirs)
            {
                if (!dir.EnumerateFileSystemInfos().Any())
                    dir.Delete();
            }
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Temp file cleanup under {Root} stopped early.", _root);
        }
    }
}
