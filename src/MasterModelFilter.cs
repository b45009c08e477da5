/*
 * After a RenderController or SurfaceController action runs, makes sure the controller's ViewData
 * carries a master model, creating one from the injected factory when none is present. Results
 * that redirect or hand off to an Umbraco page are left alone, and any other controller type is
 * ignored. OnActionExecuting does nothing; all the work happens after the action has produced its
 * result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Umbraco.Cms.Web.Common.Controllers;
using Umbraco.Cms.Web.Website.ActionResults;
using Umbraco.Cms.Web.Website.Controllers;
using Application.Common.Umbraco.Extensions;

namespace Application.Common.Umbraco
{
    // This has to be added through .AddMvc(options => options.Filters.Add(new MasterModelFilter(masterModelFactory))) so it is executed AFTER the Umbraco filters
    // source: https://our.umbraco.com/forum/developers/extending-umbraco/102861-charts-missing-with-asynchronous-controllers-in-umbraco-8#comment-247298
    public class MasterModelFilter : IActionFilter
    {
        private readonly IMasterModelFactory _masterModelFactory;

        public MasterModelFilter(IMasterModelFactory masterModelFactory)
        {
            _masterModelFactory = masterModelFactory;
        }
        public void OnActionExecuting(ActionExecutingContext context)
        {
        }

        public void OnActionExecuted(ActionExecutedContext context)
        {
            switch (context.Controller)
            {
                case RenderController _:
                case SurfaceController _:
                    switch (context.Result)
                    {
                        case RedirectResult _:
                        case RedirectToActionResult _:
                        case RedirectToUmbracoPageResult _:
                        case UmbracoPageResult _:
                            // Redirect and Umbraco page results render no view of this action, so
                            // no master model is added.
                            return;
                    }
                    break;
                default:
                    return;
            }

            // ViewData is reached through Controller, so a controller that does not derive from it
            // is skipped.
            if (!(context.Controller is Controller controller))
            {
                return;
            }

            // A master model already set, for example by the action itself, is kept; only a
            // missing one is filled in with Create(null).
            if (controller.ViewData.GetMasterModel() == null)
            {
                controller.ViewData.AddMasterModel(_masterModelFactory.Create(null));
            }
        }
    }
}
