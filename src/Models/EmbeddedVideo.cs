using Application.Common.Umbraco.Helpers;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Strings;

namespace Application.Common.Umbraco.Models;

/// <summary>
///     Hold data that represents an embedded Youtube/Vimeo video
/// </summary>
public class EmbeddedVideo {
  /// <summary>
  ///     Constructor from a string URL
  /// </summary>
  public EmbeddedVideo(string videoUrl) {
    // All derived values come from the same URL; Id becomes "" when none can be extracted.
    Type = ContentUtils.GetVideoEmbedType(videoUrl);
    Id = ContentUtils.GetVideoEmbedId(videoUrl) ?? "";
    Url = videoUrl;
    EmbedHtml = ContentUtils.GetVideoEmbedHtml(videoUrl);
  }

  /// <summary>
  ///     The type of embedded video, e.g.: Youtube or Vimeo
  /// </summary>
  public EmbeddedVideoType Type { get; set; }

  /// <summary>
  ///     The video ID
  /// </summary>
  public string Id { get; set; }

  /// <summary>
  ///     The original URL
  /// </summary>
  public string Url { get; set; }

  /// <summary>
  ///     The generated embed HTML code
  /// </summary>
  public IHtmlEncodedString EmbedHtml { get; set; }

  /// <summary>
  ///     Can be set to add an image preview of this video
  /// </summary>
  public IPublishedContent Preview { get; set; }

  /// <summary>
  ///     The video preview original URL (from vimeo/youtube)
  /// </summary>
  public string OriginalPreviewUrl =>
      ContentUtils.GetVideoEmbedPreviewUrlAsync(Url).Result;
}
