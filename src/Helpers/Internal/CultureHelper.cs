/*
 * Checks whether a language name is known to .NET, ignoring case. Both two-letter ISO codes such
 * as "EN" and full culture names such as "en-GB" are accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace Brivenia.Optimizely.Helpers.Internal
{
    public static class CultureHelper
    {
        internal static bool IsValidLanguageName(string name)
        {
            return CultureNames.Contains(name);
        }

        /// <summary>
        /// The set is built once, when the class is first used.
        /// </summary>
        private static readonly HashSet<string> CultureNames = CreateCultureNames();

        private static HashSet<string> CreateCultureNames()
        {
            // The invariant culture has an empty name and is excluded.
            var cultures = CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures)
                .Where(x => !string.IsNullOrEmpty(x.Name))
                .ToArray();

            var hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            hashSet.UnionWith(cultures.Select(x => x.TwoLetterISOLanguageName));
            hashSet.UnionWith(cultures.Select(x => x.Name));

            return hashSet;
        }
    }
}
