using Newtonsoft.Json;

namespace Application.Common.Helpers;

public static class ParseUtils
{
    /// <summary>
    /// Serializes an object to JSON; null gives the text "null".
    /// </summary>
    public static string SerializeToJsonString(object? value)
    {
        return JsonConvert.SerializeObject(value);
    }
}
