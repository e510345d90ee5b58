// Stand-in for the Web API compatibility shim of the host's MVC (Microsoft.AspNetCore.Mvc.WebApiCompatShim): an HttpResponseMessage an action returns is written as its status and content.
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace Microsoft.AspNetCore.Mvc.WebApiCompatShim
{
    public class HttpResponseMessageOutputFormatter : IOutputFormatter
    {
        public bool CanWriteResult(OutputFormatterCanWriteContext context) => context.Object is HttpResponseMessage;

        public async Task WriteAsync(OutputFormatterWriteContext context)
        {
            using var message = (HttpResponseMessage)context.Object;
            context.HttpContext.Response.StatusCode = (int)message.StatusCode;
            if (message.Content != null) await message.Content.CopyToAsync(context.HttpContext.Response.Body);
        }
    }
}
