using Application.Common.Extensions;
using Application.Common.Umbraco.Enums;
using Application.Common.Umbraco.Models.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System;
using System.Web;
using Umbraco.Cms.Core.Configuration.Models;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Extensions;
using static System.String;

namespace Application.Common.Umbraco.Services;

/// <summary>
///     Wrapper around UmbracoHelper
/// </summary>
public class UmbracoHelperService {
  #region INIT

  private readonly IHttpContextAccessor _httpContextAccessor;
  private readonly HostingSettings _hostingSettings;
  private readonly ImageProcessorSettings _imageProcessorSettings;

  /// <summary>
  ///     Public constructor.
  /// </summary>
  public UmbracoHelperService(IHttpContextAccessor httpContextAccessor, IOptions<HostingSettings> hostingSettings,
      IOptions<ImageProcessorSettings> imageProcessorSettings) {
    _httpContextAccessor = httpContextAccessor;
    _hostingSettings = hostingSettings.Value;
    _imageProcessorSettings = imageProcessorSettings.Value;
  }

  #endregion

  #region Accessors

  /// <summary>
  ///     Check if we are in preview mode
  /// </summary>
  /// <returns></returns>
  public virtual bool InPreviewMode() {
    // Any failure reading the request or its cookies counts as not previewing, so callers never
    // see an exception here.
    try {
      var cookie = _httpContextAccessor.HttpContext?.Request?.Cookies["UMB_PREVIEW"];
      // Only the exact lowercase value "preview" enables preview; any other or missing cookie
      // value returns false.
      return !string.IsNullOrWhiteSpace(cookie) && cookie == "preview";
    } catch {
      return false;
    }
  }

  /// <summary>
  /// returns the JS and CSS files suffix (.min) depending on isDebug
  /// </summary>
  /// <returns></returns>
  public virtual string JsCssSuffix => _hostingSettings.Debug
      ? ""
      : ".min";

  #endregion

  #region Crop URL

  /// <summary>
  /// Create a crop URL from a media library image (with imagecrops)
  /// <para>when width and heightRatio are provided, the height is computed from the ratio.</para>
  /// </summary>
  /// <returns></returns>
  public virtual string GetCropUrl(IPublishedContent image, int? width = null, int? height = null,
      decimal? heightRatio = null, int? quality = null,
      ImageFormat format = ImageFormat.Default, ImageCropMode? cropMode = null, string options = "") {
    // Collects "&key=value" pairs passed to GetCropUrl as further options, so each piece must
    // begin with "&".
    var extra = "";

    // image format
    switch (format) {
      // Default falls back to the configured format; if none is set, no format parameter is added.
      case ImageFormat.Default:
        if (!string.IsNullOrWhiteSpace(_imageProcessorSettings.DefaultFormat))
          extra += $"&format={_imageProcessorSettings.DefaultFormat.ToLower()}";
        break;
      // Src keeps the source file's format by adding no format parameter, even when a default is
      // configured.
      case ImageFormat.Src:
        // no extra string
        break;
      // Any other enum member is sent by its lowercased name, e.g. a member named Webp becomes
      // "&format=webp".
      default:
        extra += $"&format={format.ToString().ToLower()}";
        break;
    }

    // image quality
    if (quality.HasValue)
      extra += $"&quality={quality.Value}";
    else if (_imageProcessorSettings.Quality > 0)
      extra += $"&quality={_imageProcessorSettings.Quality}";

    // compute the height with optional ratio
    if (width.HasValue && heightRatio.HasValue)
      height = (int)Math.Round(width.Value * heightRatio.Value);

    // extra options from settings
    extra += _imageProcessorSettings.Options + options;

    // Get URL
    return image.GetCropUrl(width, height, "umbracoFile", imageCropMode: cropMode, furtherOptions: extra);
  }

  #endregion

  #region Urls

  /// <summary>
  ///     Get absolute content URL
  /// </summary>
  /// <param name="content"></param>
  /// <returns></returns>
  public virtual string FullUrl(IPublishedContent content) {
    // Absolute mode can still yield a relative URL, so the scheme is checked before prefixing the
    // base URL.
    var url = content.Url(mode: UrlMode.Absolute);
    if (url.StartsWith("http://") || url.StartsWith("https://")) return url;
    var request = _httpContextAccessor.HttpContext?.Request;
    // Outside a request there is no base URL to add, so the URL is returned unchanged.
    return request == null ? url : $"{request.GetBaseUrl()}/{url.TrimStart('/')}";
  }

  /// <summary>
  ///     Get absolute content URL
  /// </summary>
  /// <param name="content"></param>
  /// <returns></returns>
  public virtual string FullUrl(Link content) {
    // A null link or an empty URL gives null instead of a bare base URL.
    if (IsNullOrWhiteSpace(content?.Url)) return null;
    if (content.Url.StartsWith("http://") || content.Url.StartsWith("https://")) return content.Url;
    var request = _httpContextAccessor.HttpContext?.Request;
    return request == null ? content.Url : $"{request.GetBaseUrl()}/{content.Url.TrimStart('/')}";
  }

  #endregion
}
