/*
 * Builds a WebApplicationFactory for the example app with a fresh temp content root, optional
 * extra services, and Key=Value settings placed under the CoreUpload section.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace CoreUpload.Tests;

/// <summary>
/// The example app as WebApplicationFactory joins it, storing under a fresh temp content root.
/// </summary>
public static class ExampleApp
{
    public static WebApplicationFactory<Program> Create(Action<IServiceCollection>? services = null, params string[] settings)
    {
        string root = Directory.CreateTempSubdirectory("coreupload-tests-").FullName;
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
        {
            builder.UseContentRoot(root);
            foreach (var setting in settings)
            {
                // Splits at the first '=' only, so a value may contain '=';
                // "AllowedExtensions:0=txt" becomes CoreUpload:AllowedExtensions:0 set to txt.
                var pair = setting.Split('=', 2);
                builder.UseSetting("CoreUpload:" + pair[0], pair[1]);
            }
            if (services != null)
                builder.ConfigureServices(services);
        });
    }
}
