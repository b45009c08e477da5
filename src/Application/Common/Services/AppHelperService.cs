using Application.Common.Extensions;
using Microsoft.AspNetCore.Http;

namespace Application.Common.Services;

public class AppHelperService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public AppHelperService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// The site's base URL for the current request, or an empty string outside a request. Links
    /// to images get the same base, whatever optimizeImages says.
    /// </summary>
    public virtual string GetAbsoluteUrl(bool optimizeImages = false)
    {
        return _httpContextAccessor.HttpContext?.Request.GetBaseUrl() ?? "";
    }
}
