// Stand-in for the image dimension extractor of Umbraco.Cms.Imaging.ImageSharp: reads the width
// and height of an uploaded image with SixLabors.ImageSharp 2.1.13, for Umbraco to store in
// umbracoWidth and umbracoHeight.
using SixLabors.ImageSharp;
using Umbraco.Cms.Core.Media;

namespace Stubs.Imaging;

public class ImageDimensionExtractor : IImageDimensionExtractor
{
    public IEnumerable<string> SupportedImageFileTypes { get; } =
        Configuration.Default.ImageFormats.SelectMany(x => x.FileExtensions).ToArray();

    /// <summary>
    /// The size from the image's header, without decoding its pixels; null when the stream holds
    /// no image that ImageSharp can read.
    /// </summary>
    public System.Drawing.Size? GetDimensions(Stream? stream)
    {
        if (stream == null) return null;
        try
        {
            var info = Image.Identify(stream);
            return info == null ? null : new System.Drawing.Size(info.Width, info.Height);
        }
        catch (ImageFormatException)
        {
            return null;
        }
    }
}
