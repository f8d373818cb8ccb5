using CoreUpload.Licensing;
using CoreUpload.Providers;
using CoreUpload.Security;
using CoreUpload.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CoreUpload.Configuration;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the upload services; call once per service collection.
    /// </summary>
    public static IServiceCollection AddCoreUpload(
        this IServiceCollection services,
        Action<CoreUploadOptions>? configure = null)
    {
        // Options are always registered, so IOptions<CoreUploadOptions> resolves with defaults
        // even without a configure callback.
        if (configure != null)
            services.Configure(configure);
        else
            services.Configure<CoreUploadOptions>(_ => { });

        // Needed by services that read the current HTTP request.
        services.AddHttpContextAccessor();

        // Session token service wraps ASP.NET Core DataProtection.
        services.AddDataProtection();
        // Singleton so every request signs and verifies session tokens with the same
        // data-protection provider.
        services.AddSingleton<CloudUploadSessionTokenService>(sp =>
            new CloudUploadSessionTokenService(
                sp.GetRequiredService<Microsoft.AspNetCore.DataProtection.IDataProtectionProvider>()));

        // Singleton, so one instance is shared across all requests.
        services.AddSingleton<LicenseService>();

        // Built-in storage provider.
        services.AddSingleton<IUploaderProvider, FileSystemProvider>();

        // Upload progress cache.
        services.AddSingleton<IUploadProgressService, UploadProgressService>();

        // Core upload service — scoped per HTTP request.
        services.AddScoped<IUploadService, UploadService>();

        // tus.io server storage.
        services.AddSingleton<TusStorage>();

        // Named HttpClient used for imports.
        services.AddHttpClient("CoreUploadImport");

        // Background temp-file cleanup.
        services.AddHostedService<TempFileCleanupService>();

        // Returns the same collection so registrations can be chained.
        return services;
    }
}
