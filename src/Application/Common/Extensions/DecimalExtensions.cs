using System.Globalization;

namespace Application.Common.Extensions;

public static class DecimalExtensions
{
    /// <summary>
    /// Formats the number for HTML and CSS, always with a dot as decimal separator.
    /// </summary>
    public static string ToHtmlString(this decimal value, string format)
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }
}
