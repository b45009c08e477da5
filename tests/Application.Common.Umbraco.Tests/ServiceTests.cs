/*
 * Exercises site services resolved from the shared booted site. It covers CacheService keys, its
 * cache buster and clearing over Umbraco's runtime cache, and MemberHelperService password reset
 * tokens. It also checks UmbracoHelperService crop and absolute URLs against really resized
 * images, and MasterModelFilter on controller results. Tests that depend on the request or on
 * preview state call SetRequest first, because the HttpContextAccessor is shared by every test of
 * the Site collection.
 */
using Application.Common.Services;
using Application.Common.Umbraco.Enums;
using Application.Common.Umbraco.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewEngines;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Moq;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.PublishedCache;
using Umbraco.Cms.Core.Web;
using Umbraco.Cms.Web.Common.Controllers;
using Umbraco.Extensions;
using Application.Common.Umbraco.Extensions;
using Application.Common.Umbraco.Models.Cms;

namespace Application.Common.Umbraco.Tests;

[Collection("Site")]
public class ServiceTests
{
    private readonly SiteFixture _site;

    public ServiceTests(SiteFixture site) => _site = site;

    /// <summary>
    /// Shorthand for resolving a required service. It throws if the type is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _site.Services.GetRequiredService<T>();

    [Fact]
    public void CacheServiceGivesAStableBusterBuildsKeysAndClears()
    {
        _site.SetRequest();
        var cache = Get<CacheService>();
        var runtimeCache = Get<AppCaches>().RuntimeCache;
        // The buster is stored in the runtime cache under
        // BuildKey<CacheService>("CacheBusterValue"), so later reads return that same value.
        var buster = cache.CacheBusterValue;
        Assert.NotEmpty(buster);
        Assert.Equal(buster, runtimeCache.Get(cache.BuildKey<CacheService>("CacheBusterValue")));

        var key = cache.BuildKey<ServiceTests>("menu", 5);
        // A key joins the type's full name and each part with underscores: ServiceTests, then
        // menu, then 5.
        Assert.Equal("Application.Common.Umbraco.Tests.ServiceTests_menu_5", key);
        runtimeCache.Insert(key, () => "x");
        runtimeCache.Insert("page-12", () => "x");
        runtimeCache.Insert("page-13", () => "x");
        cache.ClearCacheByKey(key);
        // Clearing content 12 removes page-12 but leaves page-13. ClearCache below then empties
        // the rest.
        cache.ClearCacheByContentId(12);
        Assert.Null(runtimeCache.Get(key));
        Assert.Null(runtimeCache.Get("page-12"));
        Assert.NotNull(runtimeCache.Get("page-13"));
        cache.ClearCache();
        Assert.Null(runtimeCache.Get("page-13"));
    }

    [Fact]
    public void BuildKeyAddsThePreviewSuffixOnlyInPreview()
    {
        var cache = Get<CacheService>();
        // The preview suffix comes from the UMB_PREVIEW cookie of the current request. _preview is
        // appended after the parts, or straight after the type name when there are no parts.
        _site.SetRequest("UMB_PREVIEW=preview");
        Assert.Equal("Application.Common.Umbraco.Tests.ServiceTests_x_preview", cache.BuildKey<ServiceTests>("x"));
        Assert.Equal("Application.Common.Umbraco.Tests.ServiceTests_preview", cache.BuildKey(typeof(ServiceTests)));
        // The cookie value is compared case-sensitively, so Preview does not count as preview
        // mode.
        _site.SetRequest("UMB_PREVIEW=Preview");
        Assert.Equal("Application.Common.Umbraco.Tests.ServiceTests_x", cache.BuildKey<ServiceTests>("x"));
    }

    [Fact]
    public void PasswordResetTokenValidatesForItsMemberAndGivesTheMembersDetails()
    {
        var members = Get<MemberHelperService>();
        // The token is made for the user name. The member passed to validation carries it in
        // resetPasswordToken.
        var token = members.CreatePasswordResetToken("ann");
        var member = SiteFixture.Content(("resetPasswordToken", token), ("Email", "ann@example.test"), ("Username", "ann"));

        var result = members.ValidatePasswordResetToken(member, token);
        Assert.True(result.IsValid, result.Message);
        Assert.Equal("ann@example.test", members.GetEmail(member));
        Assert.Equal("ann", members.GetUsername(member));
    }

    [Fact]
    public void PasswordResetTokenFailsWhenExpiredMalformedForeignOrTampered()
    {
        var members = Get<MemberHelperService>();
        // A lifetime of -60 gives a token that is already past its expiry.
        var expired = members.CreatePasswordResetToken("ann", -60);
        Assert.Equal("Token has expired", members.ValidatePasswordResetToken(expired, expired).Message);
        // Encrypting the bare user name gives a value that decrypts but lacks the token's layout,
        // so it fails on format.
        var malformed = Get<EncryptionService>().Encrypt("ann");
        Assert.Equal("Token has invalid format", members.ValidatePasswordResetToken(malformed, malformed).Message);
        var token = members.CreatePasswordResetToken("ann");
        // Two tokens made for the same user differ, so a fresh token does not match the stored
        // one.
        Assert.Equal("Token does not match", members.ValidatePasswordResetToken(members.CreatePasswordResetToken("ann"), token).Message);
        // Flips the lowest bit of byte 40 of the decoded token and encodes it again. Validation
        // must reject the changed bytes.
        var tampered = Convert.ToBase64String(Convert.FromBase64String(token).Select((b, i) => i == 40 ? (byte)(b ^ 1) : b).ToArray());
        Assert.False(members.ValidatePasswordResetToken(tampered, tampered).IsValid);
        Assert.False(members.ValidatePasswordResetToken("not a token", "not a token").IsValid);
        // A null member gives an invalid result rather than an exception.
        Assert.False(members.ValidatePasswordResetToken((IMember)null!, token).IsValid);
    }

    [Fact]
    public async Task UmbracoHelperServiceGivesPreviewSuffixCropAndFullUrls()
    {
        var helper = Get<UmbracoHelperService>();
        _site.SetRequest("UMB_PREVIEW=preview");
        Assert.True(helper.InPreviewMode());
        _site.SetRequest();
        Assert.False(helper.InPreviewMode());
        // Outside preview mode, the suffix for scripts and styles is empty.
        Assert.Equal("", helper.JsCssSuffix);

        // The image is 1200x800, a 3:2 ratio, so each crop below has a known expected size.
        var (media, url) = await _site.UploadImageAsync("crop", 1200, 800);
        Assert.Equal((1200, 800), (media.GetValue<int>("umbracoWidth"), media.GetValue<int>("umbracoHeight")));
        using var context = Get<IUmbracoContextFactory>().EnsureUmbracoContext();
        var image = (await Get<IPublishedMediaCache>().GetByIdAsync(media.Key))!;
        async Task<(int, int)> SizeAsync(string cropUrl)
        {
            var (_, info, _) = await _site.GetImageAsync(cropUrl);
            return (info.Width, info.Height);
        }
        // Height is width times heightRatio: 800 × 0.5 = 400. Quality 80 is appended when none is
        // given.
        var cropUrl = helper.GetCropUrl(image, width: 800, heightRatio: 0.5m);
        Assert.Equal($"{url}?width=800&height=400&quality=80", cropUrl);
        // With no rmode, the imaging middleware crops to exactly the requested 800x400.
        Assert.Equal((800, 400), await SizeAsync(cropUrl));
        cropUrl = helper.GetCropUrl(image, width: 800, heightRatio: 0.5m, cropMode: ImageCropMode.Max);
        Assert.Equal($"{url}?width=800&height=400&rmode=max&quality=80", cropUrl);
        // rmode=max fits the 3:2 image inside 800x400. Height is the limit, so the width is 400 ×
        // 1.5 = 600.
        Assert.Equal((600, 400), await SizeAsync(cropUrl));
        cropUrl = helper.GetCropUrl(image, width: 300, quality: 50, format: ImageFormat.Png);
        Assert.Equal($"{url}?width=300&format=png&quality=50", cropUrl);
        // Only width is sent, so height keeps the proportions: 300 × 800 / 1200 = 200.
        Assert.Equal((300, 200), await SizeAsync(cropUrl));

        var home = (await Get<IPublishedContentCache>().GetByIdAsync(_site.HomeKey))!;
        // FullUrl prefixes root-relative URLs with the request's scheme and host, leaves absolute
        // URLs alone, and gives null for a link without a URL.
        Assert.Equal("https://site.test/", helper.FullUrl(home));
        Assert.Equal("https://site.test/contact/", helper.FullUrl(new Link { Url = "/contact/" }));
        Assert.Equal("https://elsewhere.test/", helper.FullUrl(new Link { Url = "https://elsewhere.test/" }));
        Assert.Null(helper.FullUrl(new Link()));
    }

    /// <summary>
    /// A minimal RenderController with mocked dependencies, so the filter sees an Umbraco render
    /// controller.
    /// </summary>
    private sealed class PageController : RenderController
    {
        public PageController() : base(NullLogger<RenderController>.Instance, Mock.Of<ICompositeViewEngine>(), Mock.Of<IUmbracoContextAccessor>()) { }
    }

    [Fact]
    public void MasterModelFilterAddsAModelOnlyAfterUmbracoViewResults()
    {
        var model = new IMasterModel();
        // The mocked factory returns this model when Create is called with null.
        var filter = new MasterModelFilter(Mock.Of<IMasterModelFactory>(f => f.Create(null) == model));
        IMasterModel? After(Controller controller, IActionResult result, IMasterModel? existing = null)
        {
            if (existing != null) controller.ViewData.AddMasterModel(existing);
            var action = new ActionContext(new Microsoft.AspNetCore.Http.DefaultHttpContext(), new RouteData(), new ActionDescriptor());
            filter.OnActionExecuted(new ActionExecutedContext(action, new List<IFilterMetadata>(), controller) { Result = result });
            return controller.ViewData.GetMasterModel();
        }

        // A model is added only after a ViewResult from a RenderController. A redirect or an
        // ordinary Controller gets none, and a model already in ViewData is kept rather than
        // replaced.
        Assert.Same(model, After(new PageController(), new ViewResult()));
        Assert.Null(After(new PageController(), new RedirectResult("/")));
        Assert.Null(After(Mock.Of<Controller>(), new ViewResult()));
        var own = new IMasterModel();
        Assert.Same(own, After(new PageController(), new ViewResult(), own));
    }
}
