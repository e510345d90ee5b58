/*
 * Static helpers for the connector, most working by reflection over this assembly or a given type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Brivenia.Optimizely.Attributes;
using Brivenia.Optimizely.Models.Internal;

namespace Brivenia.Optimizely.Helpers.Internal
{
    /// <summary>
    /// Extensions methods for SDK
    /// </summary>
    public static class SDKExtensions
    {
        /// <summary>
        /// Extract the extension from DigiAsset. Ex. .jpg
        /// </summary>
        /// <param name="asset">current asset</param>
        /// <returns>string</returns>
        public static string? GetExtension(this DigiAsset asset)
        {
            // Path.GetExtension includes the leading dot, so "a/b.jpg" gives ".jpg". It returns an
            // empty string when there is no extension and null for a null source.
            return Path.GetExtension(asset.DownloadSource);
        }

        /// <summary>
        ///     Gets the version of the running connector
        /// </summary>
        /// <returns></returns>
        public static string GetConnectorVersion()
        {
            // Returns the first AssemblyFileVersionAttribute on this assembly, or an empty string
            // when there is none.
            foreach (var attribute in Assembly.GetAssembly(typeof(SDKExtensions))!.GetCustomAttributes(false))
            {
                if (attribute is AssemblyFileVersionAttribute v)
                {
                    return v.Version;
                }
            }

            return string.Empty;
        }

        public static List<int>? MakeIntList(this int value)
        {
            // -1 means no value: -1 gives null, while 7 gives a one-element list [7].
            return value == -1 ? null : new List<int> { value };
        }

        public static IEnumerable<PropertyInfo> GetPropertiesWithBriveniaAttribute<A>(this Type t) where A : Attribute
        {
            foreach (var propertyInfo in t.GetProperties())
            {
                // Inherited attributes count, only public properties are scanned, and the results
                // are yielded lazily as the caller enumerates them.
                if (propertyInfo.GetCustomAttribute<A>(true) is not null)
                {
                    yield return propertyInfo;
                }
            }
        }

        public static IEnumerable<PropertyInfo> GetPropertiesWithBriveniaAttribute(this Type t)
        {
            return t.GetPropertiesWithBriveniaAttribute<BriveniaMetafieldAttribute>();
        }
    }
}
