using System.Globalization;
using System.Net;
using Application.Common.Extensions;
using Application.Common.Umbraco.Extensions;
using Application.Common.Umbraco.Helpers;
using Application.Common.Umbraco.Models;
using Application.Common.Umbraco.Startup;
using Examine.Search;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Moq;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.PropertyEditors.ValueConverters;
using Umbraco.Cms.Core.Strings;

namespace Application.Common.Umbraco.Tests;

/// <summary>
/// Helpers whose Umbraco value reads need the booted site's services.
/// </summary>
[Collection("Site")]
public class HelperTests
{
    private readonly SiteFixture _site;

    public HelperTests(SiteFixture site) => _site = site;

    private static readonly string[] YouTubeUrls = { "https://www.youtube.com/watch?v=dQw4w9WgXcQ", "https://youtu.be/dQw4w9WgXcQ", "https://www.youtube.com/embed/dQw4w9WgXcQ" };
    private static readonly string[] VimeoUrls = { "https://vimeo.com/76979871", "https://vimeo.com/channels/staffpicks/76979871", "https://vimeo.com/groups/shortfilms/videos/76979871" };

    [Fact]
    public void VideoHelpersRecogniseYouTubeAndVimeoUrlForms()
    {
        foreach (var url in YouTubeUrls)
        {
            var video = new EmbeddedVideo(url);
            Assert.Equal((EmbeddedVideoType.YouTube, "dQw4w9WgXcQ"), (video.Type, video.Id));
            Assert.Contains("src=\"https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ?rel=0&autoplay=0&showinfo=0&vq=hd720\"", video.EmbedHtml.ToHtmlString());
        }
        foreach (var url in VimeoUrls)
        {
            Assert.Equal((EmbeddedVideoType.Vimeo, "76979871"), (ContentUtils.GetVideoEmbedType(url), ContentUtils.GetVideoEmbedId(url)));
            Assert.StartsWith("https://player.vimeo.com/video/76979871?autoplay=1&byline=1", ContentUtils.GetVideoEmbedUrl(url, autoplay: true));
        }
        Assert.Equal("https://www.youtube-nocookie.com/embed/dQw4w9WgXcQ?rel=0&autoplay=0&showinfo=0&vq=hd1080&t=30", ContentUtils.GetVideoEmbedUrl(YouTubeUrls[0], quality: "1080p", startAt: "30"));
        Assert.EndsWith("&dnt=0#t=00:01:05", ContentUtils.GetVideoEmbedUrl(VimeoUrls[0], startAt: "00:01:05"));
        Assert.True(ContentUtils.IsVideoUrl(VimeoUrls[0]));
        var unknown = new EmbeddedVideo("https://example.test/watch?v=dQw4w9WgXcQ");
        Assert.Equal((EmbeddedVideoType.Unknown, "", null), (unknown.Type, unknown.Id, unknown.EmbedHtml));
        Assert.False(ContentUtils.IsVideoUrl(null!));
    }

    [Fact]
    public async Task VideoPreviewComesFromYouTubeOrTheVimeoOEmbedAnswer()
    {
        Assert.Equal("https://i.ytimg.com/vi/dQw4w9WgXcQ/maxresdefault.jpg", new EmbeddedVideo(YouTubeUrls[1]).OriginalPreviewUrl);

        // A stand-in for Vimeo's oEmbed API on this machine.
        var requested = "";
        await using var oEmbed = WebApplication.CreateBuilder().Build();
        oEmbed.Urls.Add("http://127.0.0.1:0");
        oEmbed.MapGet("/api/oembed.json", (string url) =>
        {
            requested = url;
            return Results.Json(new { thumbnail_url = "https://i.vimeocdn.com/video/123_640.jpg" });
        });
        await oEmbed.StartAsync();
        var original = ContentUtils.VimeoOEmbedUrl;
        try
        {
            ContentUtils.VimeoOEmbedUrl = oEmbed.Urls.First() + "/api/oembed.json";
            Assert.Equal("https://i.vimeocdn.com/video/123_1200.jpg", await ContentUtils.GetVideoEmbedPreviewUrlAsync(VimeoUrls[0]));
            Assert.Equal(VimeoUrls[0], requested);
            await oEmbed.StopAsync();
            Assert.Null(await ContentUtils.GetVideoEmbedPreviewUrlAsync(VimeoUrls[0]));
        }
        finally
        {
            ContentUtils.VimeoOEmbedUrl = original;
        }
    }

    [Fact]
    public void ImageDimensionsRatiosAndCssComeFromTheMediaProperties()
    {
        var image = SiteFixture.Content(("umbracoWidth", 1920), ("umbracoHeight", 1080));
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("da-DK");
        try
        {
            Assert.Equal((1920, 1080), (image.GetWidth(), image.GetHeight()));
            Assert.Equal((450, 960, 900), (image.GetHeight(800), image.GetHeight(0.5m), image.GetHeight(1200, 0.75m)));
            Assert.Equal(0.5625m, image.GetHeightRatio());
            Assert.Equal("padding-top: 56.25000%;", image.PaddingTopCss());
            Assert.Equal("aspect-ratio: 1.77780;", image.AspectRatioCss());
            var media = new MediaWithCrops(image, _site.Services.GetRequiredService<IPublishedValueFallback>(), new ImageCropperValue());
            Assert.Equal((1920, 1080), (media.GetWidth(), media.GetHeight()));
            Assert.Equal("aspect-ratio: 1.33330;", media.AspectRatioCss(4, 3));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void ImageHeightGuardsAndFallbacks()
    {
        var image = SiteFixture.Content(("umbracoWidth", 1920), ("umbracoHeight", 1080));
        Assert.Throws<InvalidOperationException>(() => image.GetHeight(0));
        Assert.Throws<InvalidOperationException>(() => image.GetHeight(-0.5m));
        Assert.Throws<InvalidOperationException>(() => image.GetHeight(0, 0.5m));
        Assert.Throws<InvalidOperationException>(() => image.GetHeight(100, 0m));

        var heightOnly = SiteFixture.Content(("umbracoHeight", 700));
        Assert.Equal((700, 700), (heightOnly.GetHeight(800), heightOnly.GetHeight(0.5m)));
        Assert.Null(heightOnly.GetHeightRatio());
        Assert.Equal(("none", "none"), (heightOnly.PaddingTopCss("none"), heightOnly.AspectRatioCss("none")));
        Assert.Equal("none", SiteFixture.Content(("umbracoWidth", 10), ("umbracoHeight", 0)).AspectRatioCss("none"));
        Assert.Null(SiteFixture.Content().GetHeight(800));
    }

    [Fact]
    public void LanguageVariantsAndAltTexts()
    {
        var page = Mock.Get(SiteFixture.Content(("altText", "Ann & Bob"), ("altText_da-dk", "Ann & Bo")));
        page.Setup(x => x.Cultures).Returns(new Dictionary<string, PublishedCultureInfo>
        {
            ["en-US"] = new("en-US", "Home", "home", DateTime.Now),
            ["da-DK"] = new("da-DK", "Hjem", "hjem", DateTime.Now)
        });

        page.Setup(x => x.ContentType.ItemType).Returns(PublishedItemType.Content);
        _site.SetRequest();
        using var context = _site.Services.GetRequiredService<global::Umbraco.Cms.Core.Web.IUmbracoContextFactory>().EnsureUmbracoContext();
        var variants = page.Object.GetLanguageVariants().ToList();
        Assert.Equal(new[] { ("en-US", "en"), ("da-DK", "da") }, variants.Select(v => (v.Culture, v.TwoLetterISOLanguageName)));
        Assert.All(variants, v => Assert.NotNull(v.Url));
        Assert.Equal("Ann &amp; Bob", page.Object.GetAltText());
        Assert.Equal("Ann &amp; Bo", page.Object.GetAltTextByCulture("da-DK"));
        Assert.Equal("default", page.Object.GetAltTextByCulture("en-US", "default"));
        Assert.Equal("default", SiteFixture.Content().GetAltText("default"));
    }

    [Fact]
    public void TextHelpers()
    {
        Assert.Equal("Hello world", "Hello [world]".RemoveBrackets());
        Assert.Equal("", ((string)null!).RemoveBrackets());
        Assert.Equal("Hello <em>world</em>", "Hello [world]".ReplaceBrackets("em").ToHtmlString());
        Assert.Equal("<b class=\"x\">A</b>", "[A]".ReplaceBrackets("b", "x").ToHtmlString());
        Assert.True(new HtmlEncodedString("<p>x</p>").HasValue());
        Assert.True(new HtmlEncodedString(" ").HasNoValue());
        Assert.Equal("Hi there", new HtmlEncodedString("<p class=\"a\">Hi <b>\nthere</b></p>").StripHtml().ToHtmlString().Replace("\n", ""));
        Assert.Equal("+45(12)34-56.7", ContentUtils.FormatTelLink(" +45 (12) 34-56.7 ext "));
        Assert.Equal("", ContentUtils.FormatTelLink(null!));
        Assert.Equal(1055, ContentUtils.GetHomePageId("-1,1055,1060"));
#if DEBUG
        Assert.True(ContentUtils.IsInDebugMode());
#else
        Assert.False(ContentUtils.IsInDebugMode());
#endif
        Assert.Contains("xlink:href=\"/icons/symbol-defs.svg#ico-home\"", SvgUtils.GetIconHtml("home", "ico-", "big").ToHtmlString());
    }

    [Fact]
    public void ExamineTermsAreMadeFuzzyOrBoosted()
    {
        var fuzzy = new[] { "red", "car" }.Fuzzy();
        Assert.Equal(new[] { "red", "car" }, fuzzy.Select(v => v.Value));
        Assert.All(fuzzy, v => Assert.Equal(Examineness.Fuzzy, v.Examineness));
        var boosted = Assert.Single(new[] { "red" }.Boost(2f));
        Assert.Equal((Examineness.Boosted, 2f), (boosted.Examineness, boosted.Level));
        Assert.Null(((string[])null!).Fuzzy());
    }

    [Fact]
    public async Task ErrorPagesKeepExcludedPathsAndHandleExceptionsOutsideDevelopment()
    {
        using var host = await new HostBuilder().ConfigureWebHost(web => web.UseTestServer().UseEnvironment("Production")
            .Configure(app =>
            {
                app.UseCustomErrorPages(app.ApplicationServices.GetRequiredService<IWebHostEnvironment>(), excludedPaths: new[] { "/api" });
                app.Run(context =>
                {
                    if (context.Request.Path == "/boom") throw new InvalidOperationException();
                    if (context.Request.Path.StartsWithSegments("/error")) return context.Response.WriteAsync("error page " + context.Request.Path);
                    context.Response.StatusCode = 404;
                    return Task.CompletedTask;
                });
            })).StartAsync();
        var client = host.GetTestClient();

        var missing = await client.GetAsync("/missing");
        Assert.Equal((HttpStatusCode.NotFound, "error page /error/404"), (missing.StatusCode, await missing.Content.ReadAsStringAsync()));
        var excluded = await client.GetAsync("/api/missing");
        Assert.Equal((HttpStatusCode.NotFound, ""), (excluded.StatusCode, await excluded.Content.ReadAsStringAsync()));
        var failed = await client.GetAsync("/boom");
        Assert.Equal((HttpStatusCode.InternalServerError, "error page /error/500"), (failed.StatusCode, await failed.Content.ReadAsStringAsync()));
    }
}
