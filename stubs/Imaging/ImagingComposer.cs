// Stand-in for the composer of Umbraco.Cms.Imaging.ImageSharp: puts ImagingMiddleware into
// Umbraco's pipeline before static files and QueryStringImageUrlGenerator in place of Umbraco's
// NoopImageUrlGenerator, so that a site needs no code of its own for either; and
// ImageDimensionExtractor in place of NoopImageDimensionExtractor.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp.Web.Middleware;
using SixLabors.ImageSharp.Web.Providers;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Media;
using Umbraco.Cms.Web.Common.ApplicationBuilder;
using Umbraco.Extensions;

namespace Stubs.Imaging;

public class ImagingComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        builder.Services.AddSingleton<ImageFileProvider>();
        builder.Services.AddUnique<IImageUrlGenerator, QueryStringImageUrlGenerator>();
        builder.Services.AddUnique<IImageDimensionExtractor, ImageDimensionExtractor>();
        builder.Services.Configure<UmbracoPipelineOptions>(options =>
            options.AddFilter(new UmbracoPipelineFilter(nameof(ImagingComposer))
            {
                PrePipeline = app => app.UseMiddleware<ImagingMiddleware>()
            }));
    }
}
