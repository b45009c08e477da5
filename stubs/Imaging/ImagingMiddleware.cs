// Stand-in for the middleware of SixLabors.ImageSharp.Web (a paid package for larger companies):
// turns the query string of an image request into commands, lets the site's hook change them,
// then resizes (in the mode that rmode names) and converts the image with SixLabors.ImageSharp
// 2.1.13.
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Gif;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Webp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Web.Commands;
using SixLabors.ImageSharp.Web.Processors;
using SixLabors.ImageSharp.Web.Providers;

namespace SixLabors.ImageSharp.Web.Middleware;

public class ImageSharpMiddlewareOptions
{
    /// <summary>
    /// Called with the parsed commands of each image request before they are applied.
    /// </summary>
    public Func<ImageCommandContext, Task> OnParseCommandsAsync { get; set; } = _ => Task.CompletedTask;
}

public class ImagingMiddleware
{
    private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    private const string Format = "format";
    private const string Quality = "quality";
    private const string Mode = "rmode";

    private readonly RequestDelegate _next;
    private readonly ImageSharpMiddlewareOptions _options;
    private readonly ImageFileProvider _fileProvider;

    public ImagingMiddleware(RequestDelegate next, IOptions<ImageSharpMiddlewareOptions> options, ImageFileProvider fileProvider)
    {
        _next = next;
        _options = options.Value;
        _fileProvider = fileProvider;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var path = context.Request.Path;
        if (!ImageExtensions.Contains(Path.GetExtension(path.Value ?? ""), StringComparer.OrdinalIgnoreCase))
        {
            await _next(context);
            return;
        }

        await using var source = _fileProvider.Open(path);
        if (source == null)
        {
            await _next(context);
            return;
        }

        var commands = new CommandCollection();
        foreach (var (key, value) in context.Request.Query)
        {
            commands.Add(key, value.ToString());
        }

        var parser = new CommandParser();
        var culture = CultureInfo.InvariantCulture;
        await _options.OnParseCommandsAsync(new ImageCommandContext(context, commands, parser, culture));

        var width = parser.ParseValue<int>(commands.GetValueOrDefault(ResizeWebProcessor.Width), culture);
        var height = parser.ParseValue<int>(commands.GetValueOrDefault(ResizeWebProcessor.Height), culture);
        var format = commands.GetValueOrDefault(Format);
        if (width <= 0 && height <= 0 && string.IsNullOrEmpty(format) && !commands.Contains(Quality))
        {
            await source.DisposeAsync();
            await _next(context);
            return;
        }

        var (image, sourceFormat) = await Image.LoadWithFormatAsync(source, context.RequestAborted);
        using var disposeImage = image;
        if (width > 0 || height > 0)
        {
            // A missing side is 0, which keeps the proportions of the other. The mode is rmode's
            // ResizeMode by name; without one (or with an unknown one) it is Crop, around the centre.
            var mode = parser.ParseValue<ResizeMode>(commands.GetValueOrDefault(Mode), culture);
            image.Mutate(x => x.Resize(new ResizeOptions { Size = new Size(Math.Max(width, 0), Math.Max(height, 0)), Mode = mode }));
        }

        var quality = parser.ParseValue<int>(commands.GetValueOrDefault(Quality), culture);
        var encoder = GetEncoder(format, quality, sourceFormat, out var mimeType);
        context.Response.ContentType = mimeType;
        // This stub encodes every request again into memory and sends it with no cache headers.
        // ImageSharp.Web is different: it stores processed images in its image cache and serves
        // repeated requests from that cache.
        var output = new MemoryStream();
        await image.SaveAsync(output, encoder, context.RequestAborted);
        context.Response.ContentLength = output.Length;
        output.Position = 0;
        await output.CopyToAsync(context.Response.Body, context.RequestAborted);
    }

    private static IImageEncoder GetEncoder(string? format, int quality, IImageFormat sourceFormat, out string mimeType)
    {
        var name = string.IsNullOrEmpty(format) ? sourceFormat.Name : format;
        switch (name.ToLowerInvariant())
        {
            case "webp":
                mimeType = "image/webp";
                return quality > 0 ? new WebpEncoder { Quality = Math.Min(quality, 100) } : new WebpEncoder();
            case "png":
                mimeType = "image/png";
                return new PngEncoder();
            case "gif":
                mimeType = "image/gif";
                return new GifEncoder();
            case "bmp":
                mimeType = "image/bmp";
                return new BmpEncoder();
            default:
                mimeType = "image/jpeg";
                return quality > 0 ? new JpegEncoder { Quality = Math.Min(quality, 100) } : new JpegEncoder();
        }
    }
}
