/*
 * Boots the example site once for the Site collection. InitializeAsync copies the example project
 * into Root, starts the SMTP sink on a free port, starts the site through WebApplicationFactory
 * with that port, and creates published pages. Tests then call SetRequest to give the site a
 * current request, Content to build mocked published content, UploadImageAsync to add real media
 * and GetImageAsync to fetch images through the client. DisposeAsync stops the sink and the site,
 * then deletes the folder.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Moq;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Services;
using Umbraco.Cms.Core.Strings;
using System.Text.Json.Nodes;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Models.TemporaryFile;
using Umbraco.Cms.Core.PropertyEditors;
using Umbraco.Extensions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using File = System.IO.File;

namespace Application.Common.Umbraco.Tests;

/// <summary>
/// The example site booted once in-process on a copy of example/ in a temporary folder (SQLite,
/// unattended install), with the SMTP sink from stubs/ on a free loopback port, and a published
/// Home page with the child pages /error/404.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    /// <summary>
    /// Cancelled in DisposeAsync to stop the SMTP sink, which runs for the fixture's whole life.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// Each fixture gets a fresh temporary folder, which becomes the site's content root.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("example-site-").FullName;
    /// <summary>
    /// The sink writes received messages here, and MailTests reads them back.
    /// </summary>
    public string MailFolder => Path.Combine(Root, "mail");
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public IServiceProvider Services => Factory.Services;
    public Guid HomeKey { get; private set; }

    public async Task InitializeAsync()
    {
        var example = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(example, "example", "Example.csproj"))) example = Path.GetDirectoryName(example)!;
        example = Path.Combine(example, "example");
        foreach (var file in Directory.EnumerateFiles(example, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(example, file);
            // Top-level bin, obj and umbraco folders are skipped, so none of their contents reach
            // the copy.
            if (relative.Split(Path.DirectorySeparatorChar)[0] is "bin" or "obj" or "umbraco") continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, relative))!);
            File.Copy(file, Path.Combine(Root, relative));
        }

        // Binding to port 0 makes the operating system pick a free port. The port is read, then
        // released so the sink can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The sink task is not awaited. It runs until _stop is cancelled.
        _ = SmtpSink.Start(port, MailFolder, _stop.Token);

        // The content root points the site at the copy, and the setting overrides the SMTP port so
        // that mail goes to the sink.
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseContentRoot(Root)
            .UseEnvironment("Development")
            .UseSetting("Umbraco:CMS:Global:Smtp:Port", port.ToString()));
        // Redirects are not followed, so tests see redirect responses themselves.
        Client = Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Pages are created only after the client has started the site, because the services come
        // from the running host.
        await CreatePagesAsync();
    }

    private async Task CreatePagesAsync()
    {
        var templateService = Services.GetRequiredService<ITemplateService>();
        var view = await File.ReadAllTextAsync(Path.Combine(Root, "Views", "Page.cshtml"));
        // Creates the Page template from the copied view as the super user, taking the template
        // from the attempt's Result.
        var template = (await templateService.CreateAsync("Page", "Page", view, Constants.Security.SuperUserKey)).Result;
        var pageType = new ContentType(Services.GetRequiredService<IShortStringHelper>(), -1)
        {
            Alias = "page", Name = "Page", AllowedAsRoot = true, AllowedTemplates = new[] { template }
        };
        pageType.SetDefaultTemplate(template);
        // The page type, allowed at root and defaulting to the Page template, must exist before
        // content with alias page can be created.
        await Services.GetRequiredService<IContentTypeService>().CreateAsync(pageType, Constants.Security.SuperUserKey);

        var contentService = Services.GetRequiredService<IContentService>();
        var parentId = -1;
        // Each page is created under the one before it: Home, then error below Home, then 404
        // below error, which gives the /error/404 path.
        foreach (var name in new[] { "Home", "error", "404" })
        {
            var page = contentService.Create(name, parentId, "page");
            contentService.Save(page);
            // "*" publishes all cultures.
            contentService.Publish(page, new[] { "*" });
            // Only the first page, created under root id -1, is recorded as HomeKey.
            if (parentId == -1) HomeKey = page.Key;
            parentId = page.Id;
        }
    }

    /// <summary>
    /// Sets the current request of the site's IHttpContextAccessor for the calling test.
    /// </summary>
    public HttpContext SetRequest(string? cookie = null)
    {
        var context = new DefaultHttpContext { RequestServices = Services };
        context.Request.Scheme = "https";
        context.Request.Host = new HostString("site.test");
        if (cookie != null) context.Request.Headers.Cookie = cookie;
        // The accessor is shared by the whole site, so this request stays current until another
        // test replaces it.
        Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
        return context;
    }

    /// <summary>
    /// Published content whose properties hold the given values.
    /// </summary>
    public static IPublishedContent Content(params (string Alias, object? Value)[] properties)
    {
        // DefaultValue.Mock makes unset members return mocks instead of null. ContentType is one
        // example, and tests set it up further.
        var content = new Mock<IPublishedContent> { DefaultValue = DefaultValue.Mock };
        // Every alias first yields no property. The alias-specific setups below take precedence,
        // because Moq uses the latest matching setup.
        content.Setup(x => x.GetProperty(It.IsAny<string>())).Returns((IPublishedProperty?)null);
        foreach (var (alias, value) in properties)
        {
            var property = new Mock<IPublishedProperty> { DefaultValue = DefaultValue.Mock };
            property.Setup(x => x.Alias).Returns(alias);
            // A property counts as having a value whenever its value is not null, so 0 still
            // counts.
            property.Setup(x => x.HasValue(It.IsAny<string>(), It.IsAny<string>())).Returns(value != null);
            property.Setup(x => x.GetValue(It.IsAny<string>(), It.IsAny<string>())).Returns(value);
            content.Setup(x => x.GetProperty(alias)).Returns(property.Object);
        }
        return content.Object;
    }

    /// <summary>
    /// Uploads a JPEG (3000x2000 unless given) as an Image media item through the services that
    /// the back office's upload calls: a temporary file, then the media editing service.
    /// </summary>
    public async Task<(IMedia Media, string Url)> UploadImageAsync(string name, int width = 3000, int height = 2000)
    {
        using var image = new Image<Rgb24>(width, height, new Rgb24(200, 30, 30));
        var bytes = new MemoryStream();
        await image.SaveAsJpegAsync(bytes);
        var fileKey = Guid.NewGuid();
        // OpenReadStream gives a new stream over a copy of the bytes on every call, so the file
        // can be read more than once.
        await Services.GetRequiredService<ITemporaryFileService>().CreateAsync(new CreateTemporaryFileModel
        {
            Key = fileKey, FileName = name + ".jpg", OpenReadStream = () => new MemoryStream(bytes.ToArray())
        });
        // The media uses the Image media type, and its umbracoFile property points at the
        // temporary file by key.
        var created = await Services.GetRequiredService<IMediaEditingService>().CreateAsync(new MediaCreateModel
        {
            ContentTypeKey = Services.GetRequiredService<IMediaTypeService>().Get("Image")!.Key,
            Variants = new[] { new VariantModel { Name = name } },
            Properties = new[] { new PropertyValueModel { Alias = "umbracoFile", Value = new JsonObject { ["temporaryFileId"] = fileKey } } }
        }, Constants.Security.SuperUserKey);
        var media = created.Result.Content!;
        // The URL is built from umbracoFile by the site's media URL generators.
        return (media, media.GetUrl("umbracoFile", Services.GetRequiredService<MediaUrlGeneratorCollection>())!);
    }

    /// <summary>
    /// Requests an image from the site and identifies the one that comes back.
    /// </summary>
    public async Task<(HttpResponseMessage Response, IImageInfo Info, string Format)> GetImageAsync(string url, string accept = "image/webp,*/*", string? referer = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Add("Accept", accept);
        // The Referer header is sent only when a referer is given.
        if (referer != null) request.Headers.Referrer = new Uri(referer);
        var response = await Client.SendAsync(request);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        // The format comes from the returned bytes, not from the Content-Type header.
        var info = Image.Identify(bytes, out var format);
        return (response, info, format.Name);
    }

    public Task DisposeAsync()
    {
        // The sink is stopped and the site disposed before the folder is deleted, because the
        // running site uses files inside it.
        _stop.Cancel();
        Factory.Dispose();
        Directory.Delete(Root, recursive: true);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Every test class marked Collection("Site") shares one SiteFixture. xUnit runs the tests of one
/// collection one after another rather than in parallel.
/// </summary>
[CollectionDefinition("Site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
