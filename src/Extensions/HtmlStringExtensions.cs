using System.Text.RegularExpressions;
using Umbraco.Cms.Core.Strings;

namespace Application.Common.Umbraco.Extensions;

public static class HtmlStringExtensions
{
    /// <summary>
    ///     Returns <c>false</c> when a null or empty string is provided.
    /// </summary>
    /// <param name="data">The html encoded string.</param>
    /// <returns>Indicates whether the html string has a value.</returns>
    public static bool HasValue(this IHtmlEncodedString data)
    {
        // Whitespace-only content counts as no value, the same as null.
        return !string.IsNullOrWhiteSpace(data?.ToString());
    }

    /// <summary>
    ///     Returns <c>true</c> when a null or empty string is provided.
    /// </summary>
    /// <param name="data">The html encoded string.</param>
    /// <returns>Indicates whether the html string is empty.</returns>
    public static bool HasNoValue(this IHtmlEncodedString data)
    {
        // Always the exact opposite of HasValue for the same input.
        return string.IsNullOrWhiteSpace(data?.ToString());
    }

    /// <summary>
    ///     Strips HTML tags from the specified html string.
    /// </summary>
    /// <param name="value">The HTML value to strip.</param>
    /// <returns>The text without HTML tags.</returns>
    public static IHtmlEncodedString StripHtml(this IHtmlEncodedString value)
    {
        // Null input becomes an empty string, so the result is never null.
        var content = value?.ToString() ?? "";
        // The lazy match stops at the first '>', and (.|\n) lets a tag span lines; text between
        // tags is kept, and a '>' inside an attribute value ends the match early.
        return new HtmlEncodedString(Regex.Replace(content, @"<(.|\n)*?>", string.Empty));
    }
}
