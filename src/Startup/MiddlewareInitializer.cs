/*
 * Adds request pipeline steps. UseIISUrlRewriter loads IIS-style rewrite rules from a file under
 * the content root, and UseCustomErrorPages sends chosen status codes to /error/{code} pages.
 * UseDebugInfoEndpoint maps a configuration dump at /debug-config in development only. Each one
 * registers middleware, so where it is called decides which requests it sees.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Rewrite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Application.Common.Umbraco.Startup
{
    public static class MiddlewareInitializer
    {
        public static void UseIISUrlRewriter(this IApplicationBuilder app, IWebHostEnvironment env, string filePath = "IISUrlRewrite.xml")
        {
            app.UseRewriter(
                new Microsoft.AspNetCore.Rewrite.RewriteOptions()
                    .AddIISUrlRewrite(env.ContentRootFileProvider, filePath));
        }

        public static void UseCustomErrorPages(this IApplicationBuilder app, IWebHostEnvironment env,
            int[]? statusCodes = null, string[]? excludedPaths = null)
        {
            // Defaults apply only to null; an empty statusCodes array turns off both the
            // re-execution and the /error/500 exception handler.
            statusCodes ??= new[] { 404, 500 };
            excludedPaths ??= Array.Empty<string>();

            // Set custom error messages
            if (env.IsDevelopment())
            {
                // In development the detailed exception page is used instead of the /error/500
                // handler.
                app.UseDeveloperExceptionPage();
            }
            else
            {
                if (statusCodes.Contains(500))
                {
                    app.UseExceptionHandler("/error/500");
                }
            }

            // Runs after the rest of the pipeline. If nothing has been written yet and the status
            // is listed, the path is rewritten and the pipeline runs again, so a 404 for /foo runs
            // again as /error/404.
            app.Use(async (context, next) =>
            {
                await next();
                if (context.Response.HasStarted == false)
                {
                    if (statusCodes.Contains(context.Response.StatusCode))
                    {
                        // Check if custom id doesn't start with any of the excluded paths
                        foreach (var excludedPath in excludedPaths)
                        {
                            // Blank entries are skipped. StartsWithSegments matches whole
                            // segments, so /api excludes /api/x but not /apix.
                            if (!string.IsNullOrWhiteSpace(excludedPath))
                            {
                                if (context.Request.Path.StartsWithSegments(excludedPath))
                                {
                                    return;
                                }
                            }
                        }

                        // Handle status codes that are defined in the statusCodes array
                        context.Request.Path = $"/error/{context.Response.StatusCode}";
                        // The status code from the first pass stays on the response unless the
                        // error page changes it.
                        await next();
                    }
                }
            });
        }

        public static void UseDebugInfoEndpoint(this IApplicationBuilder app, IWebHostEnvironment env, IConfiguration config)
        {
            app.UseEndpoints(endpoints =>
            {
                // Outside development nothing is mapped here, so /debug-config is not served by
                // this code.
                if (env.IsDevelopment())
                {
                    // Writes every configuration key with its value and provider, or an empty body
                    // when config is not an IConfigurationRoot.
                    endpoints.MapGet("/debug-config", ctx =>
                        ctx.Response.WriteAsync((config as IConfigurationRoot)?.GetDebugView() ?? ""));
                }
            });
        }
    }
}
