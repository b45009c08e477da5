using System.Web;
using Application.Common.Umbraco.Models;
using Umbraco.Cms.Core;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Core.Models;
using Umbraco.Extensions;

namespace Application.Common.Extensions
{ 
    /// <summary>
    /// Helpers for reading language variants, image dimensions, ratios and alt text from published
    /// content.
    /// </summary>
    public static class UmbracoExtensions
    {
        /// <summary>
        /// Returns a list of all LanguageVariant objects from the current node.
        /// Including the Culture length and Url of the current node.
        /// </summary>
        public static IEnumerable<LanguageVariant> GetLanguageVariants(this IPublishedContent content)
        {
            var variants = new List<LanguageVariant>();

            foreach(var culture in content.Cultures)
            {
                var variant = new LanguageVariant
                {
                    Culture = culture.Key,
                    Url = content.Url(culture.Key),
                    TwoLetterISOLanguageName = culture.Key.Split('-')[0]
                };

                variants.Add(variant);
            }

            return variants;
        }

        /// <summary>
        /// Get width of given image
        /// </summary>
        /// <returns>The width of the cms image in pixels or null if the width is not set.</returns>
        public static int? GetWidth(this IPublishedContent content)
        {
            int? width = null;

            // For a MediaWithCrops the dimensions live on the wrapped media item, not on the
            // wrapper.
            if (content is MediaWithCrops mediaWithCrops)
            {
                if (mediaWithCrops.Content.HasValue(Constants.Conventions.Media.Width))
                {
                    width = mediaWithCrops.Content.Value<int>(Constants.Conventions.Media.Width);
                }
            }
            else
            {
                if (content.HasValue(Constants.Conventions.Media.Width))
                {
                    width = content.Value<int>(Constants.Conventions.Media.Width);
                }
            }

            return width;
        }

        /// <summary>
        /// Get height of given image
        /// </summary>
        /// <returns>The height of the cms image in pixels or null if the height is not set.</returns>
        public static int? GetHeight(this IPublishedContent content)
        {
            int? height = null;

            if (content is MediaWithCrops mediaWithCrops)
            {
                if (mediaWithCrops.Content.HasValue(Constants.Conventions.Media.Height))
                {
                    height = mediaWithCrops.Content.Value<int>(Constants.Conventions.Media.Height);
                }
            }
            else
            {
                if (content.HasValue(Constants.Conventions.Media.Height))
                {
                    height = content.Value<int>(Constants.Conventions.Media.Height);
                }
            }

            return height;
        }

        /// <summary>
        /// Get height of given image relative to a defined width.
        /// </summary>
        /// <returns>The height of the cms image in pixels or null if the width or height are not set.</returns>
        public static int? GetHeight(this IPublishedContent content, int relativeToWidth)
        {
            if (relativeToWidth <= 0)
            {
                throw new InvalidOperationException("Width has to be larger than zero");
            }

            // Get height ratio of image
            var heightRatio = content.GetHeightRatio();

            if (heightRatio.HasValue)
            {
                // Uses the image's own ratio when both dimensions exist; otherwise falls back to
                // the stored height, which may be null.
                return (int)Math.Round(relativeToWidth * heightRatio.Value);
            }

            return content.GetHeight();
        }

        /// <summary>
        /// Get height of given image ratio by using a width of the image.
        /// </summary>
        /// <returns>The height of the cms image in pixels or null if the width or height are not set.</returns>
        public static int? GetHeight(this IPublishedContent content, decimal heightRatio)
        {
            if (heightRatio <= 0M)
            {
                throw new InvalidOperationException("Height ratio has to be larger than zero");
            }

            // Get width, the current width of the image is taken as default width.
            var width = content.GetWidth();

            if (width.HasValue)
            {
                // Example: width 800 with ratio 0.5625 gives 450.
                return (int)Math.Round(width.Value * heightRatio);
            }

            return content.GetHeight();
        }

        /// <summary>
        /// Get height of given image relative to a defined width with a defined height ratio.
        /// </summary>
        /// <returns>The height of the cms image in pixels or null if the width or height are not set.</returns>
        public static int? GetHeight(this IPublishedContent content, int relativeToWidth, decimal heightRatio)
        {
            if (relativeToWidth <= 0)
            {
                throw new InvalidOperationException("Width has to be larger than zero");
            }

            if (heightRatio <= 0M)
            {
                throw new InvalidOperationException("Height ratio has to be larger than zero");
            }
            
            // Needs no image data; example: 1200 wide at ratio 0.75 gives 900.
            return (int)Math.Round(relativeToWidth * heightRatio);
        }

        public static decimal? GetHeightRatio(this IPublishedContent content)
        {
            decimal? heightRatio = null;

            var width = content.GetWidth();
            var height = content.GetHeight();

            // A zero width gives no ratio, as there is none to divide by.
            if (width.HasValue && height.HasValue && width.Value != 0)
            {
                // Height over width, kept to six decimals; a 1920x1080 image gives 0.5625.
                heightRatio = Math.Round((decimal)height.Value / width.Value, 6, MidpointRounding.AwayFromZero);
            }

            return heightRatio;
        }

        /// <summary>
        /// Get the padding-top CSS for use with image aspect locking.
        /// </summary>
        /// <param name="content">The IPublishedContent image reference.</param>
        /// <returns>The CSS padding-top value as a percentage.</returns>
        public static string PaddingTopCss(this IPublishedContent content, string defaultValue = "")
        {
            var ratio = content.GetHeightRatio();
            if (ratio.HasValue)
            {
                // Ratio 0.5625 becomes "padding-top: 56.25000%;", since padding-top percentages
                // are measured against the element width.
                return "padding-top: " + Math.Round(ratio.Value * 100, 4, MidpointRounding.AwayFromZero).ToHtmlString("F5") + "%;";
            }

            // In case we could not obtain ratio, return the defaultValue parameter.
            return defaultValue;
        }

        /// <summary>
        /// Get the aspect-ratio CSS for use with image aspect locking.
        /// </summary>
        /// <param name="content">The IPublishedContent image reference.</param>
        /// <returns>The CSS aspect-ratio value.</returns>
        public static string AspectRatioCss(this IPublishedContent content, string defaultValue = "")
        {
            var width = content.GetWidth();
            var height = content.GetHeight();

            // A zero height is rejected so the division below cannot fail; a zero width gives a
            // ratio of 0.
            if (width == null || height == null || height == 0)
            {
                // In case we could not obtain ratio, return the defaultValue parameter.
                return defaultValue;
            }

            var aspectRatio = (decimal)width / (decimal)height;

            // A 1920x1080 image gives "aspect-ratio: 1.77780;", rounded to four places and then
            // printed with five.
            return "aspect-ratio: " + Math.Round(aspectRatio, 4, MidpointRounding.AwayFromZero).ToHtmlString("F5") + ";";
        }

        /// <summary>
        /// Get the aspect-ratio CSS for use with image aspect locking.
        /// </summary>
        /// <returns>The CSS aspect-ratio value.</returns>
        public static string AspectRatioCss(this MediaWithCrops media, int width, int height)
        {
            // A zero height throws on this division, and the media argument is not read.
            var aspectRatio = (decimal)width / height;

            return "aspect-ratio: " + Math.Round(aspectRatio, 4, MidpointRounding.AwayFromZero).ToHtmlString("F5") + ";";
        }
        
        /// <summary>
        /// HtmlEncode the media alt property for the given media item.
        /// </summary>
        public static string GetAltText(this IPublishedContent content, string defaultValue = "")
        {
            if (content.HasProperty("altText"))
            {
                if (content.HasValue("altText"))
                {
                    return HttpUtility.HtmlEncode(content.Value<string>("altText"));
                }
            }

            return defaultValue;
        }

        public static string GetAltTextByCulture(this IPublishedContent content, string culture, string defaultValue = "")
        {
            // The property alias is lower-cased, so culture "en-US" reads "altText_en-us".
            var altTextCulture = "altText_" + culture.ToLower();

            if (content.HasProperty(altTextCulture))
            {
                if (content.HasValue(altTextCulture))
                {
                    return HttpUtility.HtmlEncode(content.Value<string>(altTextCulture));
                }
            }

            return defaultValue;
        }
    }
}
