using Microsoft.AspNetCore.Hosting;

namespace Application.Common.Services;

public class FileHelperService
{
    private readonly IWebHostEnvironment _webHostEnvironment;

    public FileHelperService(IWebHostEnvironment webHostEnvironment)
    {
        _webHostEnvironment = webHostEnvironment;
    }

    /// <summary>
    /// Reads a file of the site: a path such as "~/Views/Mail/template.html" is taken from the
    /// content root, an existing full path as it is. Null when there is no such file.
    /// </summary>
    public virtual async Task<string?> GetFileContentAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var fullPath = Path.IsPathFullyQualified(path) && File.Exists(path)
            ? path
            : Path.Combine(_webHostEnvironment.ContentRootPath, path.TrimStart('~', '/', '\\'));
        return File.Exists(fullPath) ? await File.ReadAllTextAsync(fullPath) : null;
    }
}
