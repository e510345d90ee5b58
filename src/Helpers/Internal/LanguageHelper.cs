/*
 * Maps the current Optimizely language to a language in the Brivenia client configuration.
 * GetLanguageId and GetLanguage take the two-letter ISO name of the selector's culture and use the
 * default name instead when ForceDefaultLanguage is set or no culture is given. They then look
 * that name up by LanguageShort, logging unknown names at debug level and falling back to the
 * default language. GetLanguageShortName reads the auto-detected language branch and does no
 * lookup.
 */
using System.Linq;
using Brivenia.Optimizely.Models;
using EPiServer.Core;
using EPiServer.Logging;

namespace Brivenia.Optimizely.Helpers.Internal
{
	public static class LanguageHelper
	{
		public static int GetLanguageId(ILanguageSelector? languageSelector, IBriveniaClient client)
		{
			var shortName = languageSelector?.Language?.TwoLetterISOLanguageName;
			if (client.Configuration.ForceDefaultLanguage)
			{
				shortName = client.Configuration.DefaultLanguageName;
			}

			shortName ??= client.Configuration.DefaultLanguageName;

			if (client.Configuration.Languages is not null && client.Configuration.Languages.Exists(x => x.LanguageShort == shortName))
			{
				// The match is case-sensitive. For example, a culture of sv-SE gives "sv", so a
				// configured language whose LanguageShort is "sv" supplies its LanguageId;
				// otherwise DefaultLanguageId is returned.
				return client.Configuration.Languages.First(x => x.LanguageShort == shortName).LanguageId;
			}

			LogManager.GetLogger().Debug($"LanguageHelper::GetLanguageId: Language: {shortName} does not exist in Brivenia");
			return client.Configuration.DefaultLanguageId;
		}

		public static string? GetLanguageShortName(IBriveniaClient client)
		{
			string? shortName = LanguageSelector.AutoDetect()?.LanguageBranch;
			if (client.Configuration.ForceDefaultLanguage)
			{
				shortName = client.Configuration.DefaultLanguageName;
			}

			return shortName ?? client.Configuration.DefaultLanguageName;
		}

		public static Language GetLanguage(ILanguageSelector? languageSelector, IBriveniaClient client)
		{
			var shortName = languageSelector?.Language?.TwoLetterISOLanguageName;
			if (client.Configuration.ForceDefaultLanguage)
			{
				shortName = client.Configuration.DefaultLanguageName;
			}

			shortName ??= client.Configuration.DefaultLanguageName;

			if (client.Configuration.Languages.Exists(x => x.LanguageShort == shortName))
			{
				return client.Configuration.Languages.First(x => x.LanguageShort == shortName);
			}

			LogManager.GetLogger().Debug($"LanguageHelper::GetLanguage: Language: {shortName} does not exist in Brivenia, will return default Language");
			// First throws InvalidOperationException when no configured language has
			// DefaultLanguageId.
			return client.Configuration.Languages.First(x => x.LanguageId == client.Configuration.DefaultLanguageId);
		}
	}
}
