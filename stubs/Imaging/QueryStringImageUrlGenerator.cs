// Stand-in for the image URL generator of Umbraco.Cms.Imaging.ImageSharp: writes the resize, crop
// mode and format options of a crop URL into its query string, for ImagingMiddleware to apply.
using Umbraco.Cms.Core.Media;
using Umbraco.Cms.Core.Models;

namespace Stubs.Imaging;

public class QueryStringImageUrlGenerator : IImageUrlGenerator
{
    public IEnumerable<string> SupportedImageFileTypes { get; } = new[] { "jpg", "jpeg", "png", "gif", "bmp", "webp" };

    public string? GetImageUrl(ImageUrlGenerationOptions? options)
    {
        if (options?.ImageUrl == null) return null;

        var query = new List<string>();
        if (options.Width.HasValue) query.Add($"width={options.Width}");
        if (options.Height.HasValue) query.Add($"height={options.Height}");
        if (options.ImageCropMode.HasValue) query.Add($"rmode={options.ImageCropMode.Value.ToString().ToLowerInvariant()}");
        if (options.Quality.HasValue) query.Add($"quality={options.Quality}");
        if (!string.IsNullOrWhiteSpace(options.Format)) query.Add($"format={options.Format}");
        if (!string.IsNullOrWhiteSpace(options.FurtherOptions)) query.Add(options.FurtherOptions.TrimStart('&', '?'));

        return query.Count == 0 ? options.ImageUrl : $"{options.ImageUrl}?{string.Join("&", query)}";
    }
}
