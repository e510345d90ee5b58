using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Brivenia.Optimizely.Attributes.Internal
{
    /// <summary>
    /// Lets a request through only when its Authorization header equals the configured webhook guid (the header the DAM sends).
    /// </summary>
    public class BriveniaIntegrationAuthorizedFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext context)
        {
            var guid = ServiceLocator.Current.GetInstance<IBriveniaClient>().Configuration.BriveniaWebhook?.Guid;
            string authorization = context.HttpContext.Request.Headers["Authorization"];

            if (string.IsNullOrEmpty(guid) || authorization != guid)
            {
                context.Result = new UnauthorizedResult();
            }
        }
    }
}
