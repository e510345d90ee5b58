// The example site: the host's part only (the CMS stand-in, the connector, the host's start-up).
using Brivenia.Optimizely.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddCms();
builder.Services.AddBriveniaDAM();

var app = builder.Build();
app.UseCms();
app.Run();

public partial class Program { }
