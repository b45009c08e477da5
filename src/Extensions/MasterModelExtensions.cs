using Application.Common.Umbraco.Models.Cms;
using Microsoft.AspNetCore.Mvc.ViewFeatures;

namespace Application.Common.Umbraco.Extensions;

/// <summary>
///     Contains extension methods that is used when accessing <see cref="IMasterModel" /> from <see cref="ViewDataDictionary" />.
/// </summary>
public static class MasterModelExtensions
{
    /// <summary>
    ///     Gets the master model from the <see cref="ViewDataDictionary" />.
    /// </summary>
    /// <param name="viewData">The <see cref="ViewDataDictionary" /> from the current request context.</param>
    /// <returns>The current master model.</returns>
    public static IMasterModel GetMasterModel(this ViewDataDictionary viewData)
    {
        // Uses "as", so a missing key or a value of another type gives null rather than throwing.
        return viewData[IMasterModel.ViewDataId] as IMasterModel;
    }

    /// <summary>
    ///     Gets the master model from the <see cref="ViewDataDictionary" />.
    /// </summary>
    /// <param name="viewData">The <see cref="ViewDataDictionary" /> from the current request context.</param>
    /// <typeparam name="T">Type of master model to get.</typeparam>
    /// <returns>
    ///     A master model of type <typeparamref name="T" /> when the underlying type is assignable; otherwise
    ///     <c>null</c>
    /// </returns>
    public static T GetMasterModel<T>(this ViewDataDictionary viewData) where T : class
    {
        // Returns null both when no master model is stored and when the stored one is not a T.
        return viewData.GetMasterModel() as T;
    }

    /// <summary>
    ///     Adds a master model to the <see cref="ViewDataDictionary" />.
    /// </summary>
    /// <param name="viewData">The <see cref="ViewDataDictionary" /> from the current request context.</param>
    /// <param name="masterModel">The master model to add.</param>
    public static void AddMasterModel(this ViewDataDictionary viewData, IMasterModel masterModel)
    {
        // Overwrites any model already stored under the same key; only one master model is held
        // per view data.
        viewData[IMasterModel.ViewDataId] = masterModel;
    }
}
