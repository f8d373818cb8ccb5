using CoreUpload.Configuration;
using CoreUpload.Endpoints;

var builder = WebApplication.CreateBuilder(args);

// Options come from the "CoreUpload" section, so e.g. --CoreUpload:EnableInstantUpload=true works.
builder.Services.AddCoreUpload(options => builder.Configuration.GetSection("CoreUpload").Bind(options));

var app = builder.Build();

app.MapCoreUploadEndpoints();

app.Run();

public partial class Program;
