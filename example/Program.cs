using CoreUpload.Configuration;
using CoreUpload.Endpoints;

var builder = WebApplication.CreateBuilder(args);
// Serves the library's static assets from the build output in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();

// Options come from the "CoreUpload" section, so e.g. --CoreUpload:EnableInstantUpload=true works.
builder.Services.AddCoreUpload(options => builder.Configuration.GetSection("CoreUpload").Bind(options));
builder.Services.AddRazorPages();
builder.Services.AddServerSideBlazor();

var app = builder.Build();

// Serves the library's _content/CoreUpload/js/ scripts and Blazor's _framework/ files.
app.MapStaticAssets();
app.MapCoreUploadEndpoints();
app.MapRazorPages();
app.MapBlazorHub();

app.Run();

public partial class Program;
