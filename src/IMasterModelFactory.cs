/*
 * Create builds an IMasterModel from published content, which defaults to null when omitted.
 */
using Application.Common.Umbraco.Models.Cms;
using Umbraco.Cms.Core.Models.PublishedContent;

namespace Application.Common.Umbraco;

public interface IMasterModelFactory
{
    IMasterModel Create(IPublishedContent content = null);
}
