/*
 * Integration tests that run against one shared, running site held by the injected fixture. They
 * check that configuration is bound and services and handlers are registered, and that a migration
 * created its table at startup. They also check that uploaded images are shrunk on save, and cover
 * HTTP behaviour: page rendering, the error page, a rewrite redirect, cache headers, and image
 * format and size rules. Each image test uploads under its own name, so media saved by one test
 * does not affect another.
 */
using System.Net;
using Application.Common.Models.Configuration;
using Application.Common.Umbraco.Models.Configuration;
using Application.Common.Umbraco.NotificationHandlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Events;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Cms.Core.IO;
using Umbraco.Cms.Core.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Application.Common.Umbraco.Tests;

/// <summary>
/// Every test in the "Site" collection shares one SiteFixture instance, and xUnit runs the tests of
/// a collection one at a time, not in parallel.
/// </summary>
[Collection("Site")]
public class SiteTests
{
    private readonly SiteFixture _site;

    public SiteTests(SiteFixture site) => _site = site;

    [Fact]
    public void PackageStartBindsSettingsAndRegistersServicesAndHandlers()
    {
        var services = _site.Services;
        Assert.Equal(80, services.GetRequiredService<IOptions<ImageProcessorSettings>>().Value.Quality);
        Assert.Equal("~/Views/Mail/Template.html", services.GetRequiredService<IOptions<MailSettings>>().Value.TemplatePath);
        // Only checks that a key was bound, not what it is.
        Assert.NotEmpty(services.GetRequiredService<IOptions<EncryptionSettings>>().Value.Key!);
        Assert.Equal(60, services.GetRequiredService<IOptions<CacheSettings>>().Value.DurationInSeconds);
        Assert.NotNull(services.GetRequiredService<Services.EmailService>());
        // Searches all handlers registered for the notification, so other handlers may be present
        // alongside this one.
        Assert.Contains(services.GetServices<INotificationHandler<MediaSavingNotification>>(), h => h is OptimizeUploadedMediaHandler);
    }

    [Fact]
    public void MigrationCreatesTheEmailLogTableAtStart()
    {
        Assert.Equal(RuntimeLevel.Run, _site.Services.GetRequiredService<IRuntimeState>().Level);
        // The stored upgrader state for the "EmailLogDb" plan equals the name of its
        // table-creation step, showing the plan ran to that step.
        Assert.Equal("EmailLogCreateTable", _site.Services.GetRequiredService<IKeyValueService>().GetValue("Umbraco.Core.Upgrader.State+EmailLogDb"));
        // With autoComplete, the scope completes when it is disposed at the end of the test.
        using var scope = _site.Services.GetRequiredService<global::Umbraco.Cms.Infrastructure.Scoping.IScopeProvider>().CreateScope(autoComplete: true);
        // Reads sqlite_master, so the test database is SQLite; @0 is a positional parameter.
        Assert.Equal(1, scope.Database.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @0", "_EmailLog"));
    }

    [Fact]
    public async Task UploadedImageLargerThanTheMaximumIsShrunkAndItsPropertiesUpdated()
    {
        var (media, url) = await _site.UploadImageAsync("upload");
        var file = _site.Services.GetRequiredService<MediaFileManager>().FileSystem.GetFullPath(url);
        var info = await Image.IdentifyAsync(file);
        // The file on disk is checked after saving, so this confirms the stored file itself was
        // resized.
        Assert.Equal((2400, 1600), (info.Width, info.Height));
        Assert.Equal(2400, media.GetValue<int>("umbracoWidth"));
        Assert.Equal(1600, media.GetValue<int>("umbracoHeight"));
        // The byte count must match the stored file after resizing, not the uploaded original.
        Assert.Equal(new FileInfo(file).Length, media.GetValue<long>("umbracoBytes"));
    }

    [Fact]
    public async Task PageViewRendersTheSvgIconAndTheMasterModelFromTheFilter()
    {
        var html = await _site.Client.GetStringAsync("/");
        Assert.Contains("<title>Home - Example</title>", html);
        // The pattern needs the trailing space inside the class value and a non-empty d query
        // value before the #logo fragment.
        Assert.Matches("<svg[^>]*class=\"svg-icon logo \"[^>]*><use xlink:href=\"/icons/symbol-defs.svg\\?d=[^#\"]+#logo\" /></svg>", html);
    }

    [Fact]
    public async Task MissingPageShowsTheErrorPageRewriteRedirectsAndDebugEndpointAnswers()
    {
        var missing = await _site.Client.GetAsync("/css/no-such-file.css");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("<h1>404</h1>", await missing.Content.ReadAsStringAsync());

        var redirect = await _site.Client.GetAsync("/home");
        Assert.Equal(HttpStatusCode.MovedPermanently, redirect.StatusCode);
        // Location is relative here, so OriginalString is compared rather than an absolute URI.
        Assert.Equal("/", redirect.Headers.Location!.OriginalString);

        // The value shown by the debug endpoint is the same 2400 cap the image tests expect.
        Assert.Contains("ResizeMaxSize=2400", await _site.Client.GetStringAsync("/debug-config"));
    }

    [Fact]
    public async Task StaticFilesGetALongPublicCacheControl()
    {
        var response = await _site.Client.GetAsync("/icons/symbol-defs.svg");
        Assert.Equal("public, max-age=31536000", response.Headers.CacheControl!.ToString());
    }

    [Fact]
    public async Task ImageRequestIsServedAsWebPCappedToTheMaximumSize()
    {
        var (_, url) = await _site.UploadImageAsync("webp");
        // A width of 5000 is asked for, but the returned image is 2400 wide.
        var (response, info, format) = await _site.GetImageAsync(url + "?width=5000");
        Assert.Equal("image/webp", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal("Webp", format, ignoreCase: true);
        Assert.Equal(2400, info.Width);
        // The response varies by Accept because the output format depends on it.
        Assert.Contains("Accept", response.Headers.Vary);
    }

    [Fact]
    public async Task ImageConversionKeepsTheFormatWithNoFormatWithoutWebPSupportOrFromTheBackOfficeAndCapsHeight()
    {
        var (_, url) = await _site.UploadImageAsync("noformat");
        // With noformat the JPEG is kept, and a height of 3000 is capped to 2400.
        var (response, info, format) = await _site.GetImageAsync(url + "?height=3000&noformat");
        Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(("JPEG", 2400), (format, info.Height));
        (response, _, format) = await _site.GetImageAsync(url + "?format=png", "image/png");
        Assert.Equal(("image/png", "PNG"), (response.Content.Headers.ContentType!.MediaType, format));
        // With an explicit format the response sends no Vary values.
        Assert.Empty(response.Headers.Vary);
        (response, info, format) = await _site.GetImageAsync(url + "?width=5000", referer: "http://localhost/umbraco/section/media");
        Assert.Equal(("image/jpeg", 5000), (response.Content.Headers.ContentType!.MediaType, info.Width));
    }
}
