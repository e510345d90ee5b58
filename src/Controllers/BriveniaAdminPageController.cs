/*
 * Serves the Brivenia admin page only to users in the WebAdmins or Administrators roles, passing
 * the connector's assembly file version (empty when the assembly has none) to the
 * BriveniaAdminPage view.
 */
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.ViewModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Brivenia.Optimizely.Controllers
{
	[Authorize(Roles = "WebAdmins,Administrators")]
	public class BriveniaAdminPageController : BriveniaController
	{
		public IActionResult Index()
		{
			var viewModel = new BriveniaAdminPageViewModel
			{
				ConnectorVersion = SDKExtensions.GetConnectorVersion()
			};

			return this.View("BriveniaAdminPage", viewModel);
		}
	}
}
