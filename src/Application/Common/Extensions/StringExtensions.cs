/*
 * Strips or converts square-bracket markers in text. RemoveBrackets drops every [ and ], while
 * ReplaceBrackets turns each [ into an opening tag and each ] into the matching closing tag, so "a
 * [b] c" with "strong" becomes "a <strong>b</strong> c".
 */
using Umbraco.Cms.Core.Strings;

namespace Application.Common.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// return string with brackets removed
        /// </summary>
        public static string RemoveBrackets(this string data)
        {
            // Null, empty or whitespace-only input returns an empty string instead of throwing.
            if (string.IsNullOrWhiteSpace(data))
            {
                return string.Empty;
            }
            return data
                .Replace("[", "")
                .Replace("]", "");
        }
        
        /// <summary>
        /// Replace [ and ] with html tags
        /// </summary>
        public static IHtmlEncodedString ReplaceBrackets(this string data, string htmlTag, string cssClasses = null)
        {
            if (string.IsNullOrWhiteSpace(data))
            {
                return new HtmlEncodedString("");
            }

            // Only null leaves the class attribute out; an empty string still takes this branch
            // and emits class="".
            if (cssClasses != null)
            {
                return new HtmlEncodedString(
                    data
                        .Replace("[", $"<{htmlTag} class=\"{cssClasses}\">")
                        .Replace("]", $"</{htmlTag}>")
                );
            }
            else
            {
                // Each bracket is replaced on its own, so "[a" gives an opening tag with no
                // closing tag.
                return new HtmlEncodedString(
                    data
                        .Replace("[", $"<{htmlTag}>")
                        .Replace("]", $"</{htmlTag}>")
                );
            }
        }
    }
}
