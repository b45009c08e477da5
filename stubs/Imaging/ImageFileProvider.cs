// Stand-in: finds the file of an image request for ImagingMiddleware, under the web root or in
// Umbraco's media file system.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Umbraco.Cms.Core.IO;

namespace SixLabors.ImageSharp.Web.Providers;

public class ImageFileProvider
{
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly MediaFileManager _mediaFileManager;

    public ImageFileProvider(IWebHostEnvironment webHostEnvironment, MediaFileManager mediaFileManager)
    {
        _webHostEnvironment = webHostEnvironment;
        _mediaFileManager = mediaFileManager;
    }

    /// <summary>
    /// Opens the requested file, or gives null when there is none.
    /// </summary>
    public Stream? Open(PathString path)
    {
        var file = _webHostEnvironment.WebRootFileProvider.GetFileInfo(path.Value ?? "");
        if (file.Exists && !file.IsDirectory) return file.CreateReadStream();

        var fileSystem = _mediaFileManager.FileSystem;
        var relativePath = fileSystem.GetRelativePath(path.Value ?? "");
        return fileSystem.FileExists(relativePath) ? fileSystem.OpenFile(relativePath) : null;
    }
}
