using Umbraco.Cms.Core.Strings;

namespace Application.Common.Umbraco.Helpers;

/// <summary>
/// Builds markup that points at a shared sprite file instead of inlining the SVG, so every icon on
/// a page reuses one cached file.
/// </summary>
public static class SvgUtils
{
    /// <summary>
    ///     Gets the SVG symbol HTML markup.
    ///     symboldef.svg should contain the matching symbol named as 'iconName'
    /// </summary>
    /// <param name="iconName">Symbol name</param>
    /// <param name="prefix">optional: prefix for symbol name</param>
    /// <param name="additionalClasses">optional: additional CSS classes</param>
    /// <returns>SVG markup</returns>
    public static IHtmlEncodedString GetIconHtml(string iconName, string prefix = "",
        string additionalClasses = "")
    {
        // Prefix and icon name are joined with no separator, so prefix "ico-" and name "home" give
        // the symbol id "ico-home"; all values are inserted without encoding.
        return new HtmlEncodedString(
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" class=\"svg-icon {prefix}{iconName} {additionalClasses}\" aria-hidden=\"true\"><use xlink:href=\"/icons/symbol-defs.svg#{prefix}{iconName}\"></use></svg>");
    }
}
