using Application.Common.Umbraco;
using Application.Common.Umbraco.Models.Cms;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace Example;

/// <summary>
/// The site's master model: what every page's layout needs.
/// </summary>
public class SiteMasterModel : IMasterModel
{
    public string SiteName { get; init; } = "Example";
}

public class SiteMasterModelFactory : IMasterModelFactory
{
    public IMasterModel Create(IPublishedContent? content = null) => new SiteMasterModel();
}
