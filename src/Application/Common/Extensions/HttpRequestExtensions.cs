using Microsoft.AspNetCore.Http;

namespace Application.Common.Extensions;

public static class HttpRequestExtensions
{
    /// <summary>
    /// Scheme, host and path base of the request, without a trailing slash.
    /// </summary>
    public static string GetBaseUrl(this HttpRequest request)
    {
        return $"{request.Scheme}://{request.Host}{request.PathBase}".TrimEnd('/');
    }
}
