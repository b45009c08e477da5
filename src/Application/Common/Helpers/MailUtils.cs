using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using MimeKit;

namespace Application.Common.Helpers;

/// <summary>
/// Helpers for building mail: placeholders, absolute links and address parsing.
/// </summary>
public static class MailUtils
{
    // src or href values that have no scheme, are not protocol-relative and are no fragment.
    private static readonly Regex RelativePathRegex = new(
        @"\b(src|href)\s*=\s*([""'])(?![a-zA-Z][a-zA-Z0-9+.\-]*:|//|#)([^""']*)\2", RegexOptions.IgnoreCase);

    /// <summary>
    /// Replaces each {{Key}} token with the value of that key. A null text stays null.
    /// </summary>
    public static string? ReplacePlaceholders(string? text, Dictionary<string, string> variables)
    {
        if (text == null) return null;
        foreach (var (key, value) in variables)
        {
            text = text.Replace("{{" + key + "}}", value);
        }
        return text;
    }

    /// <summary>
    /// Makes relative src and href values absolute against the base URL.
    /// </summary>
    public static string AddAbsolutePaths(string html, string baseUrl)
    {
        return RelativePathRegex.Replace(html,
            m => $"{m.Groups[1].Value}={m.Groups[2].Value}{baseUrl.TrimEnd('/')}/{m.Groups[3].Value.TrimStart('/')}{m.Groups[2].Value}");
    }

    /// <summary>
    /// Parses one mail address, with or without a display name. False for null, blank or invalid
    /// text.
    /// </summary>
    public static bool TryParseMailboxAddress(string? text, [NotNullWhen(true)] out MailboxAddress? mailboxAddress)
    {
        mailboxAddress = null;
        return !string.IsNullOrWhiteSpace(text) && MailboxAddress.TryParse(text.Trim(), out mailboxAddress) &&
               mailboxAddress.Address.Contains('@');
    }
}
