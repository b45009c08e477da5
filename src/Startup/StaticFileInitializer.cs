/*
 * Sets a public Cache-Control header with a max-age on static file responses, with a default of
 * 31536000 seconds. Requests under excluded path prefixes keep their headers unchanged. The
 * OnPrepareResponse callback runs for each static file response.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Net.Http.Headers;

namespace Application.Common.Umbraco.Startup
{
    public static class StaticFileInitializer
    {
        /// <summary>
        /// Set BrowserMaxAge (defaults to 31536000 seconds or 365 days)
        /// </summary>
        public static void AddStaticFileCacheControl(this IServiceCollection services, double maxAge = 31536000, string[]? excludeSegments = null)
        {
            // Null falls back to /umbraco and /App_Plugins; an empty array means every static file
            // gets the header.
            excludeSegments ??= new[] { "/umbraco", "/App_Plugins" };

            services.Configure<StaticFileOptions>(options =>
            {
                options.OnPrepareResponse = ctx =>
                {
                    foreach (var excludeSegment in excludeSegments)
                    {
                        // The match ignores case, so /UMBRACO/x is excluded, but /umbracofoo is
                        // not.
                        if (ctx.Context.Request.Path.StartsWithSegments(excludeSegment, StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                    }
                    
                    var typedHeaders = ctx.Context.Response.GetTypedHeaders();
                    // Directives already on the header are kept and only Public and MaxAge are
                    // overwritten. For example, a maxAge of 3600 gives public, max-age=3600.
                    var cacheControl = typedHeaders.CacheControl ?? new CacheControlHeaderValue();
                    cacheControl.Public = true;
                    cacheControl.MaxAge = TimeSpan.FromSeconds(maxAge);
                    typedHeaders.CacheControl = cacheControl;
                };
            });
        }
    }
}
