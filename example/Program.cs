using Application.Common.Umbraco;
using Application.Common.Umbraco.Startup;
using Example;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

builder.CreateUmbracoBuilder()
    .AddBackOffice()
    .AddWebsite()
    .AddComposers()
    .Build();

builder.Services.AddImageSharpAutoConversion(builder.Configuration);
builder.Services.AddStaticFileCacheControl();
// Added after Umbraco's own MVC set-up, so the filter runs after the Umbraco filters.
builder.Services.AddMvc(options => options.Filters.Add(new MasterModelFilter(new SiteMasterModelFactory())));

WebApplication app = builder.Build();

await app.BootUmbracoAsync();

app.UseIISUrlRewriter(app.Environment);
app.UseCustomErrorPages(app.Environment);

app.UseUmbraco()
    .WithMiddleware(u =>
    {
        u.UseBackOffice();
        u.UseWebsite();
    })
    .WithEndpoints(u =>
    {
        u.UseBackOfficeEndpoints();
        u.UseWebsiteEndpoints();
    });

app.UseDebugInfoEndpoint(app.Environment, app.Configuration);

await app.RunAsync();

/// <summary>
/// Lets tests start the site in-process.
/// </summary>
public partial class Program;
