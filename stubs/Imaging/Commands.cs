// Stand-in for the command types of SixLabors.ImageSharp.Web (a paid package for larger
// companies): only the members that the library and ImagingMiddleware call.
using System.ComponentModel;
using System.Globalization;
using Microsoft.AspNetCore.Http;

namespace SixLabors.ImageSharp.Web.Commands;

/// <summary>
/// The processing commands of one image request, in order, keys without regard to case.
/// </summary>
public class CommandCollection
{
    private readonly List<KeyValuePair<string, string?>> _commands = new();

    public void Add(string key, string? value) => _commands.Add(new(key, value));

    public void Insert(int index, string key, string? value) => _commands.Insert(index, new(key, value));

    public bool Remove(string key) => _commands.RemoveAll(x => Matches(x.Key, key)) > 0;

    public bool Contains(string key) => _commands.Any(x => Matches(x.Key, key));

    /// <summary>
    /// The value of the first command of that key, or null.
    /// </summary>
    public string? GetValueOrDefault(string key) => _commands.FirstOrDefault(x => Matches(x.Key, key)).Value;

    private static bool Matches(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Turns command values into typed values.
/// </summary>
public class CommandParser
{
    /// <summary>
    /// The value converted to T in the given culture; the default of T when it is missing or does
    /// not convert.
    /// </summary>
    public T? ParseValue<T>(string? value, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(value)) return default;
        try
        {
            return (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, culture, value);
        }
        catch (Exception e) when (e is FormatException or NotSupportedException or ArgumentException)
        {
            return default;
        }
    }
}

/// <summary>
/// What a command hook sees of an image request.
/// </summary>
public class ImageCommandContext
{
    public ImageCommandContext(HttpContext context, CommandCollection commands, CommandParser parser, CultureInfo culture)
    {
        Context = context;
        Commands = commands;
        Parser = parser;
        Culture = culture;
    }

    public HttpContext Context { get; }
    public CommandCollection Commands { get; }
    public CommandParser Parser { get; }
    public CultureInfo Culture { get; }
}
