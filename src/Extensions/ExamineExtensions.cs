using Examine;
using Examine.Search;

namespace Application.Common.Umbraco.Extensions;

/// <summary>
///     Contains extension methods that are used for querying using Examine.
/// </summary>
public static class ExamineExtensions
{
    /// <summary>
    ///     Finds items with words similar to this one.
    /// </summary>
    /// <param name="terms">Single words to search</param>
    /// <returns>An array of <see cref="IExamineValue" /></returns>
    public static IExamineValue[] Fuzzy(this string[] terms)
    {
        // A null array gives null back, not an empty array; a null element inside the array is
        // passed on to Fuzzy as is.
        return terms?.Select(x => x.Fuzzy()).ToArray();
    }

    /// <summary>
    ///     Boosts the relative importance of each of these words in the search.
    /// </summary>
    /// <param name="terms">Single words to search</param>
    /// <param name="boost">
    ///     Relative importance to the search.
    ///     The boost value default to 1 which means no extra boost.
    /// </param>
    /// <returns>An array of <see cref="IExamineValue" /></returns>
    public static IExamineValue[] Boost(this string[] terms, float boost)
    {
        // The same boost is applied to every term; a null array gives null back rather than an
        // empty array.
        return terms?.Select(x => x.Boost(boost)).ToArray();
    }
}
