using System.Text.RegularExpressions;
using Umbraco.Cms.Core.Strings;

namespace Application.Common.Umbraco.Helpers;

public static class ContentUtils
{
    private static readonly Regex YouTubeRegex = new(
        @"(?:http|https)?:\/\/(?:www\.)?(?:youtube\.com\/\S*(?:(?:\/e(?:mbed))?\/|watch\?(?:\S*?&?v\=))|youtu\.be\/)([a-zA-Z0-9_-]{6,11})"
    );

    private static readonly Regex VimeoRegex =
        new(@"(?:http|https)?:\/\/(?:www\.)?vimeo.com\/(?:channels\/(?:\w+\/)?|groups\/(?:[^\/]*)\/videos\/|)(\d+)(?:|\/\?)");

    public static string TransparentGifBase64 =
        "data:image/gif;base64,R0lGODlhAQABAAAAACH5BAEKAAEALAAAAAABAAEAAAICTAEAOw==";

    /// <summary>
    ///     The Vimeo oEmbed endpoint that the video preview asks for the thumbnail.
    /// </summary>
    public static string VimeoOEmbedUrl = "https://vimeo.com/api/oembed.json";

    /// <summary>
    ///     Checks if the provided URL is a video resource.
    /// </summary>
    /// <param name="url">URL to check</param>
    /// <returns></returns>
    public static bool IsVideoUrl(string url) =>
        url != null && (YouTubeRegex.IsMatch(url) || VimeoRegex.IsMatch(url));

    /// <summary>
    ///     Gets the video embed type based on the provided URL.
    /// </summary>
    /// <param name="videoUrl">The URL of the video</param>
    public static Models.EmbeddedVideoType GetVideoEmbedType(string videoUrl)
    {
        if (string.IsNullOrWhiteSpace(videoUrl))
            return Models.EmbeddedVideoType.Unknown;

        var youTubeRegexResult = YouTubeRegex.Match(videoUrl);
        var vimeoRegexResult = VimeoRegex.Match(videoUrl);

        if (youTubeRegexResult.Success)
            return Models.EmbeddedVideoType.YouTube;

        if (vimeoRegexResult.Success)
            return Models.EmbeddedVideoType.Vimeo;

        return Models.EmbeddedVideoType.Unknown;
    }

    /// <summary>
    ///     Returns an embeddable html tag based on the video provided. Returns null when the video is not recognized.
    /// </summary>
    /// <param name="videoUrl">The link to the video</param>
    /// <param name="autoplay">Indicates whether to autoplay the video. (default: False)</param>
    /// <param name="byline">Indicates whether to show the byline of the video. (default: True)</param>
    /// <param name="controls">Indicates whether to show the playback controls. (default: True)</param>
    /// <param name="muted">Indicates whether to play the video muted. (default: False)</param>
    /// <param name="portrait">Indicates whether to show the portrait of the video. (default: True)</param>
    /// <param name="quality">Indicates the playback quality. Default is '720p' can be '1080p' as well.</param>
    /// <param name="startAt">Start playback at [HH]:[MM]:[SS] or [MM]:[SS] or [SS]. Example 00:00:30 with start the playback 30 seconds in.</param>
    /// <param name="title">Indicates whether to show the title of the video. (default: True</param>
    /// <param name="transparant">Indicates whether the player background is transparent. (default: True)</param>
    /// <param name="dnt">Indicates whether to protect tracking of the visitor. (default: False)</param>
    /// <param name="wrapperClass">Class of the wrapper element around the video.</param>
    /// <returns></returns>
    public static IHtmlEncodedString GetVideoEmbedHtml(string videoUrl, bool autoplay = false, bool byline = true,
        bool controls = true, bool muted = false, bool portrait = true, string quality = "720p", string startAt = "",
        bool title = true, bool transparant = true, bool dnt = false, string wrapperClass = "")
    {
        if (string.IsNullOrWhiteSpace(videoUrl)) return null;

        var youTubeRegexResult = YouTubeRegex.Match(videoUrl);
        var vimeoRegexResult = VimeoRegex.Match(videoUrl);

        var embedUrl = GetVideoEmbedUrl(videoUrl, autoplay, byline, controls, muted, portrait, quality, startAt, title,
            transparant, dnt);

        if (youTubeRegexResult.Success)
            return new HtmlEncodedString(
                $"<div class=\"{wrapperClass}\"><iframe width=\"1280\" height=\"720\" src=\"{embedUrl}\" frameborder=\"0\" allow=\"autoplay; fullscreen; accelerometer; encrypted-media; gyroscope; picture-in-picture\" allowfullscreen=\"\" referrerpolicy=\"strict-origin-when-cross-origin\"></iframe></div>");

        if (vimeoRegexResult.Success)
            return new HtmlEncodedString(
                $"<div class=\"{wrapperClass}\"><iframe width=\"1280\" height=\"720\" src=\"{embedUrl}\" frameborder=\"0\" allow=\"autoplay; fullscreen; accelerometer; encrypted-media; gyroscope; picture-in-picture\" allowfullscreen=\"\"></iframe></div>");

        return null;
    }

    /// <summary>
    ///     Returns an embeddable URL based on the video provided.
    /// </summary>
    /// <param name="videoUrl">The external video URL</param>
    /// <returns></returns>
    public static string GetVideoEmbedUrl(string videoUrl, bool autoplay = false, bool byline = true,
        bool controls = true, bool muted = false, bool portrait = true, string quality = "720p", string startAt = "",
        bool title = true, bool transparent = true, bool dnt = false)
    {
        if (string.IsNullOrWhiteSpace(videoUrl)) return null;

        var youTubeRegexResult = YouTubeRegex.Match(videoUrl);
        var vimeoRegexResult = VimeoRegex.Match(videoUrl);

        if (youTubeRegexResult.Success)
        {
            if (!quality.StartsWith("hd")) quality = quality == "1080p" ? "hd1080" : "hd720";

            var embedUrl =
                $"https://www.youtube-nocookie.com/embed/{youTubeRegexResult.Groups[1].Value}?rel=0&autoplay={Convert.ToInt32(autoplay)}&showinfo=0&vq={quality}";

            if (!string.IsNullOrWhiteSpace(startAt)) embedUrl += $"&t={startAt}";
            return embedUrl;
        }

        if (vimeoRegexResult.Success)
        {
            var embedUrl =
                $"https://player.vimeo.com/video/{vimeoRegexResult.Groups[1].Value}?autoplay={Convert.ToInt32(autoplay)}&byline={Convert.ToInt32(byline)}&controls={Convert.ToInt32(controls)}&muted={Convert.ToInt32(muted)}&portrait={Convert.ToInt32(portrait)}&title={Convert.ToInt32(title)}&transparent={Convert.ToInt32(transparent)}&quality={quality}&dnt={Convert.ToInt32(dnt)}";

            if (!string.IsNullOrWhiteSpace(startAt)) embedUrl += $"#t={startAt}";
            return embedUrl;
        }

        return null;
    }

    /// <summary>
    ///     Returns an embed ID from an external video.
    /// </summary>
    /// <param name="videoUrl">Video URL to parse</param>
    /// <returns>
    ///     Video ID or 'null' on no match.
    /// </returns>
    public static string GetVideoEmbedId(string videoUrl)
    {
        if (string.IsNullOrWhiteSpace(videoUrl)) return null;

        var youTubeRegexResult = YouTubeRegex.Match(videoUrl);
        var vimeoRegexResult = VimeoRegex.Match(videoUrl);


        if (youTubeRegexResult.Success) return youTubeRegexResult.Groups[1].Value;

        if (vimeoRegexResult.Success) return vimeoRegexResult.Groups[1].Value;

        return null;
    }

    /// <summary>
    ///     Returns a preview thumbnail image for the video.
    /// </summary>
    /// <param name="videoUrl">URL of the video</param>
    /// <returns></returns>
    public static async Task<string> GetVideoEmbedPreviewUrlAsync(string videoUrl)
    {
        if (string.IsNullOrWhiteSpace(videoUrl)) return null;

        var youTubeRegexResult = YouTubeRegex.Match(videoUrl);
        var vimeoRegexResult = VimeoRegex.Match(videoUrl);

        if (youTubeRegexResult.Success)
            return $"https://i.ytimg.com/vi/{youTubeRegexResult.Groups[1].Value}/maxresdefault.jpg";

        if (vimeoRegexResult.Success)
        {
            var apiUrl = $"{VimeoOEmbedUrl}?url={videoUrl}";
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(1);

            try
            {
                var response = await httpClient.GetAsync(apiUrl);
                if (response.IsSuccessStatusCode)
                {
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var jObject = Newtonsoft.Json.Linq.JObject.Parse(responseContent);
                    return jObject?["thumbnail_url"]?.ToString().Replace("_640", "_1200");
                }
            }
            catch { }
        }

        return null;
    }

    /// <summary>
    ///     Removes any invalid character from the specified telephone number.
    /// </summary>
    /// <param name="phoneNumber">The telephone number to format</param>
    /// <returns>The formatted phone number or String.Empty upon providing a null or empty parameter.</returns>
    public static string FormatTelLink(string phoneNumber)
    {
        if (string.IsNullOrWhiteSpace(phoneNumber))
            return string.Empty;

        return Regex.Replace(phoneNumber.Trim(), @"[^.0-9\-\(\)\+]", string.Empty);
    }

    /// <summary>
    ///     Gets the HomePage Id from a published content path
    /// </summary>
    /// <param name="path">The Umbraco "path" string</param>
    /// <returns>home page Id</returns>
    public static int GetHomePageId(string path)
    {
        var parts = path.Split(',');
        return int.Parse(parts[1]);
    }

    /// <summary>
    ///     Gets a boolean indicating that the app is in DEBUG mode
    /// </summary>
    /// <returns>A boolean indicating that the app is in debug mode</returns>
    public static bool IsInDebugMode()
    {
#if DEBUG
        return true;
#else
            return false;
#endif
    }
}
