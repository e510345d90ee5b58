/*
 * Razor page model whose GET handler sets nothing up.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace Brivenia.Optimizely.modules._protected.Brivenia.Views
{
	public class BriveniaAdminPageModel : PageModel
	{
		public void OnGet()
		{
		}
	}
}
