using Application.Common.Umbraco.Services;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace Application.Common.Umbraco.TagHelpers
{
    /// <summary>
    /// Creates a tag for using a local SVG symbol file as an inline SVG.
    /// </summary>
    [HtmlTargetElement("svg", Attributes = "app-icon")]
    public class SvgIconTagHelper : TagHelper
    {
        [HtmlAttributeName("app-icon")]
        public string IconName { get; set; } = "";

        [HtmlAttributeName("app-path")]
        public string SvgPath { get; set; } = "";

        [HtmlAttributeName("class")]
        public string CssClass { get; set; } = "";

        /// <summary>
        /// Sets if a SVG icon is decorative (aria-hidden="true" and focusable="false")
        /// <see href="https://aim.cba.mit.edu/accessibility-at-mit/svg-a11y/"/> 
        /// and <see href="https://www.sitepoint.com/tips-accessible-svg/"/>
        /// </summary>
        [HtmlAttributeName("app-decorative")]
        public string Decorative { get; set; } = "";

        /// <summary>
        /// Manually override the aria-hidden attribute
        /// </summary>
        [HtmlAttributeName("aria-hidden")]
        public string AriaHidden { get; set; } = "";

        /// <summary>
        /// Manually override the focusable attribute
        /// </summary>
        [HtmlAttributeName("focusable")]
        public string Focusable { get; set; } = "";

        /// <summary>
        /// Add an aria label to hidden SVG icons
        /// <see href="https://www.sitepoint.com/tips-accessible-svg/"/>
        /// </summary>
        [HtmlAttributeName("aria-label")]
        public string AriaLabel { get; set; } = "";

        public SvgIconTagHelper(CacheService cacheService)
        {
            _cacheService = cacheService;
        }

        private readonly CacheService _cacheService;

        public override void Process(TagHelperContext context, TagHelperOutput output)
        {
            // If no SVG path is set, use default symbol defs SVG path
            if (string.IsNullOrWhiteSpace(SvgPath))
            {
                // The default sprite file is used when no path is given, including a
                // whitespace-only path.
                SvgPath = "/icons/symbol-defs.svg";
            }

            // Sets the href that will be used for this SVG
            var href = SvgPath + "?d=" + _cacheService.CacheBusterValue + "#" + IconName;

            // Set necessary inline SVG attributes
            output.Attributes.Add("xmlns", "http://www.w3.org/2000/svg");
            output.Attributes.Add("class", "svg-icon " + IconName + " " + CssClass);

            // Anything other than "false" counts as decorative, including an empty or absent
            // attribute, so icons are hidden from assistive tech by default.
            if (!Decorative.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                output.Attributes.Add("aria-hidden", string.IsNullOrWhiteSpace(AriaHidden) ? "true" : AriaHidden);
                output.Attributes.Add("focusable", string.IsNullOrWhiteSpace(Focusable) ? "false" : Focusable);
            }

            if (!string.IsNullOrWhiteSpace(AriaLabel))
            {
                output.Attributes.Add("aria-label", AriaLabel);
                // A labelled icon gets role="img" so screen readers announce the label.
                output.Attributes.Add("role", "img");
            }

            // Create the use element within the SVG
            output.Content.SetHtmlContent("<use xlink:href=\"" + href + "\" />");
        }
    }
}
