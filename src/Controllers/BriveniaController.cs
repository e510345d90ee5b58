/*
 * Base controller that gives derived controllers the Brivenia client, resolved through Injected,
 * and the short name of the current language.
 */
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc;

namespace Brivenia.Optimizely.Controllers
{
	public class BriveniaController : Controller
	{
		public Injected<IBriveniaClient> BriveniaClient { get; set; }
		public virtual string CurrentLanguageName => BriveniaClient.Service.CurrentLanguage.LanguageShort;
	}
}
