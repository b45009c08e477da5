/*
 * Wraps Umbraco's runtime cache to build cache keys, expose a configured duration and a
 * cache-busting token, and remove entries by exact key, prefix, content id, culture or regex.
 * BuildKey joins a type name, identifier, options and a preview marker, so preview requests keep
 * entries apart from normal ones. The cache-buster value is itself cached under such a key.
 */
using System;
using Application.Common.Umbraco.Models.Configuration;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core.Cache;
using Umbraco.Cms.Core.Configuration;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Extensions;

namespace Application.Common.Umbraco.Services;

public class CacheService
{
    private readonly IAppPolicyCache _runtimeCache;
    private readonly ILogger<CacheService> _logger;
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly UmbracoHelperService _umbracoHelperService;
    private readonly IUmbracoVersion _umbracoVersion;
    private readonly IEntryAssemblyMetadata _entryAssemblyMetadata;
    private readonly CacheSettings _cacheSettings;
    private readonly TimeSpan _cacheDuration;

    public CacheService(AppCaches appCaches, ILogger<CacheService> logger, IWebHostEnvironment webHostEnvironment,
        UmbracoHelperService umbracoHelperService,
        IUmbracoVersion umbracoVersion, IEntryAssemblyMetadata entryAssemblyMetadata,
        IOptions<CacheSettings> cacheSettings)
    {
        _runtimeCache = appCaches.RuntimeCache;
        _logger = logger;
        _webHostEnvironment = webHostEnvironment;
        _umbracoHelperService = umbracoHelperService;
        _umbracoVersion = umbracoVersion;
        _entryAssemblyMetadata = entryAssemblyMetadata;
        _cacheSettings = cacheSettings.Value;
        // Whole seconds only: a setting of 90 gives 1 minute 30 seconds. This class only exposes
        // the span; it sets no expiry itself.
        _cacheDuration = new TimeSpan(0, 0, _cacheSettings.DurationInSeconds);
    }

    public virtual TimeSpan CacheDuration => _cacheDuration;

    /// <summary>
    /// Built on first read and then served from the cache with no expiry given, so it changes only
    /// after the entry is cleared.
    /// </summary>
    public virtual string CacheBusterValue => _runtimeCache.GetCacheItem(BuildKey<CacheService>("CacheBusterValue"),
        () =>
        {
            // Umbraco no longer has runtime minification with its own version, so the entry
            // assembly name stands in.
            var assemblyName = _entryAssemblyMetadata.Name;
            var semanticVersion = _umbracoVersion.SemanticVersion.ToString();
            var informationalVersion = _entryAssemblyMetadata.InformationalVersion;
            // The hash changes whenever the assembly name, Umbraco version or informational
            // version changes.
            return $"{assemblyName}_{semanticVersion}_{informationalVersion}".GenerateHash();
        })!;

    public virtual string BuildKey<TCallingClass>(string identifier = "", object? options = null)
    {
        // Empty parts leave runs of underscores that TrimEnd and two Replace passes squeeze out:
        // My.Foo with identifier x in preview gives My.Foo_x__preview, then My.Foo_x_preview;
        // outside preview My.Foo_x___ trims to My.Foo_x.
        var previewText = _umbracoHelperService.InPreviewMode() ? "preview" : "";
        return $"{typeof(TCallingClass)}_{identifier}_{options}_{previewText}".TrimEnd('_').Replace("__", "_")
            .Replace("__", "_");
    }

    public virtual string BuildKey(Type classType, string identifier = "", object? options = null)
    {
        // Same key shape as the generic overload, so BuildKey<Foo>() and BuildKey(typeof(Foo))
        // match.
        var previewText = _umbracoHelperService.InPreviewMode() ? "preview" : "";
        return $"{classType}_{identifier}_{options}_{previewText}".TrimEnd('_').Replace("__", "_").Replace("__", "_");
    }

    public virtual void ClearCache()
    {
        _runtimeCache.Clear();
        // Clear methods log only in Production.
        if(_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared all runtime cache");
    }

    public virtual void ClearCacheByKey(string key)
    {
        // Removes only the entry with exactly this key.
        _runtimeCache.Clear(key);
        if(_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared runtime cache for key '{Key}'", key);
    }

    public virtual void ClearCacheByPrefix(string cachePrefix)
    {
        _runtimeCache.ClearByKey(cachePrefix);
        if(_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared runtime cache for keys starting with '{CachePrefix}'", cachePrefix);
    }

    public virtual void ClearCacheByContentId(int contentId)
    {
        // Matches any key holding a hyphen then the id; for id 12 that includes -12 and -123.
        _runtimeCache.ClearByRegex($"(.*)-{contentId}(.*)");
        if (_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared runtime cache for content id '{ContentId}'", contentId);
    }

    public virtual void ClearCacheByCulture(string culture)
    {
        // The culture goes into the pattern unescaped, so regex characters in it act as syntax.
        _runtimeCache.ClearByRegex("(.*)-" + culture + "(.*)");
        if (_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared runtime cache for culture '{Culture}'", culture);
    }

    public virtual void ClearCacheByRegex(string regex)
    {
        _runtimeCache.ClearByRegex(regex);
        if (_webHostEnvironment.IsProduction())
            _logger.LogInformation("Cleared runtime cache for regex '{RegEx}'", regex);
    }
}
