using Application.Common.Umbraco.Models.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using SixLabors.ImageSharp.Web.Commands;
using SixLabors.ImageSharp.Web.Middleware;
using SixLabors.ImageSharp.Web.Processors;
using SixLabors.ImageSharp.Web.Providers;

namespace Application.Common.Umbraco.Startup
{
    public static class ImageSharpInitializer
    {
        /// <summary>
        /// Hooks command parsing so that JPG and PNG requests are served as WebP when the browser
        /// accepts it, and resize dimensions are capped.
        /// </summary>
        public static void AddImageSharpAutoConversion(this IServiceCollection services, IConfiguration config)
        {
            var imageProcessorSettings = config.GetSection(ImageProcessorSettings.ConfigurationKey);

            services.Configure<ImageSharpMiddlewareOptions>(options =>
            {
                options.OnParseCommandsAsync = context =>
                {
                    var referer = context.Context.Request.Headers["Referer"].ToString();
                    var path = context.Context.Request.Path.ToString();
                    var allowFormatConversion = !context.Context.Request.Query.ContainsKey("noformat");

                    // Do not convert images requested from the umbraco backoffice
                    if (referer.StartsWith($"{context.Context.Request.Scheme}://{context.Context.Request.Host}/umbraco"))
                    {
                        return Task.CompletedTask;
                    }

                    // Do not convert asset images (icons) of UI/CMS
                    if (path.Contains("/umbraco/assets/"))
                    {
                        return Task.CompletedTask;
                    }

                    // If we do not want to modify the original file (from the cms), remove the format command
                    if (!allowFormatConversion)
                    {
                        // The noformat query parameter keeps the original format by dropping any
                        // format command.
                        context.Commands.Remove("format");
                    }

                    // Convert to WebP format when supported
                    if (allowFormatConversion)
                    {
                        if (context.Context.Request.GetTypedHeaders().Accept.Any(x => x.MediaType.Value == "image/webp")
                            && !context.Commands.Contains("webp")
                            && !context.Commands.Contains("noformat"))
                        {
                            // Convert to WebP when JPG OR PNG
                            if (path.EndsWith("png") || path.EndsWith("jpg") || path.EndsWith("jpeg"))
                            {
                                // Remove existing format (if set already)
                                context.Commands.Remove("format");

                                // Insert webp one at the top of the list with the highest priority
                                context.Commands.Insert(0, "format", "webp");

                                // Add default webp quality if not set
                                if (!context.Commands.Contains("quality"))
                                {
                                    // Falls back to quality 92 when the setting is not configured.
                                    context.Commands.Add("quality", imageProcessorSettings["Quality"] ?? "92");
                                }

                                // Set the Vary header, so the browser knows why caching could have changed outcome
                                context.Context.Response.Headers.Append("Vary", "Accept");
                            }
                        }
                    }

                    // Set max pixel resize if defined
                    var maxsize = int.Parse(imageProcessorSettings["ResizeMaxSize"] ?? "2400");

                    // When resize width is already above max size, use max size
                    var commandWidth = context.Parser.ParseValue<uint>(context.Commands.GetValueOrDefault("width"), context.Culture);
                    var commandHeight = context.Parser.ParseValue<uint>(context.Commands.GetValueOrDefault("height"), context.Culture);

                    // An absent width parses to 0, so no cap is added; an 1800 limit with
                    // width=5000 becomes width=1800.
                    if (commandWidth > maxsize)
                    {
                        context.Commands.Remove(ResizeWebProcessor.Width);
                        context.Commands.Add(ResizeWebProcessor.Width, maxsize.ToString());
                    }

                    // When resize height is already above max size, use max size
                    if (commandHeight > maxsize)
                    {
                        context.Commands.Remove(ResizeWebProcessor.Height);
                        context.Commands.Add(ResizeWebProcessor.Height, maxsize.ToString());
                    }

                    return Task.CompletedTask;
                };
            });
        }
    }

}
