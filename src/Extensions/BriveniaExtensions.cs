using System.Collections.Concurrent;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Web;
using Brivenia.Optimizely.Attributes;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data.Dynamic;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Matching;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Brivenia.Optimizely.Extensions;

/// <summary>
///     The purpose of this class is to create useful extensions used within the project
/// </summary>
public static class BriveniaExtensions
{
    /// <summary>
    ///     Based om a IBriveniaImage this extensions method returns the Crops.
    /// </summary>
    /// <param name="content">The current Digizutie Image</param>
    /// <returns></returns>
    public static IEnumerable<IBriveniaImage> GetCrops(this IBriveniaImage content)
    {
        var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();

        return client.GetSiblings(content.ContentLink);
    }

    /// <summary>
    ///     Extension method to create an url for media on the contentreference. Takes an array of parameters. First element
    ///     is a format and may be a predefined mediaformat that has been added from the episerver editor ui(DAM Admin)
    ///     or it could just be a string conversion of the ID of the media format on the API. Is used together with urlbuilder.
    ///     <para>Example asset 0_0_urlblobname.$</para>
    /// </summary>
    /// <param name="contentReference">The location of the media</param>
    /// <param name="param">array of parameters</param>
    /// <returns>The media url that was created</returns>
    public static string BriveniaMediaUrl(this ContentReference contentReference, params string[] param)
    {
        // An empty reference gives an empty string. Content that is not Brivenia content falls
        // back to the standard URL resolver.
        if (ContentReference.IsNullOrEmpty(contentReference)) return string.Empty;
        var contentRepo = ServiceLocator.Current.GetInstance<IContentRepository>();
        var content = contentRepo.Get<IContent>(contentReference);

        if (content is IBriveniaContent)
        {
            return BriveniaUrlHelper.MediaFormatUrl(contentReference, GetValidFormat(content, param));
        }

        return UrlResolver.Current.GetUrl(contentReference);
    }

    /// <summary>
    ///     IBriveniaContent helper method to get media format. See the other method for details
    /// </summary>
    /// <param name="briveniaContent"></param>
    /// <param name="param"></param>
    /// <returns></returns>
    public static string BriveniaMediaUrl(this IBriveniaContent briveniaContent, string param)
    {
        return BriveniaUrlHelper.MediaFormatUrl(briveniaContent.ContentLink, param);
    }

    /// <summary>
    ///     Gets a valid format based on the manual content input
    /// </summary>
    /// <param name="content"></param>
    /// <param name="param">
    ///     Additionalparam may be one or more of the following
    ///     - An explicit name of a property that is a files
    ///     - A number that corresponds with the brivenia mediaFormat number
    ///     - A reference to a predefined mediaformat in the Cms.
    ///     In that case return the media format for this property or the media formatid
    /// </param>
    /// <returns></returns>
    private static string GetValidFormat(IContent content, params string[] param)
    {
        var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
        var mapper = ServiceLocator.Current.GetInstance<TagMapper>();
        var assetType = ((IBriveniaContent)content).AssetType;

        // A null array returns the default format. An empty array skips the loop, then logs the
        // error and returns the default.
        if (param == null) return BriveniaUrlHelper.GetDefaultMediaFormat(assetType);
        // Checks run in this order for each entry, and the first entry that matches any rule wins:
        // "download" (case-insensitive), a numeric id that is present in the configured formats, a
        // mapped tag, and finally the name of a Blob property.
        foreach (var paramaterEntry in param)
        {
            if (paramaterEntry.ToLower() == "download")
            {
                return paramaterEntry;
            }

            //APPLIES FOR SIMPLE NUMERIC REFERENCE For example 92
            if (int.TryParse(paramaterEntry, out var formatId))
            {
                // A numeric entry that is not a configured format id is not rejected. It falls
                // through to the tag lookup as a plain string.
                if (client.Configuration.MediaFormats.Any(mf => mf.MediaFormatId == formatId))
                {
                    return formatId.ToString();
                }
            }

            //APPLIES FOR MANUAL ENTERED MEDIAFORMATS
            var mediaFormatId = mapper.GetMediaFormatForTag(paramaterEntry);
            if (!string.IsNullOrEmpty(mediaFormatId)) return mediaFormatId;

            //APPLIES FOR CONTENT PROPERTY RELATING TO BLOB
            var tagType = content.GetType().GetProperty(paramaterEntry)?.PropertyType;
            if (tagType != null && tagType == typeof(Blob))
            {
                return paramaterEntry;
            }
        }

        LogManager.GetLogger(typeof(BriveniaExtensions)).Error(
            $"BriveniaExtensions::GetValidFormat: Could not map any format to the additionalParam: '{string.Join(", ", param)}', the default mediaformat will be served");
        return BriveniaUrlHelper.GetDefaultMediaFormat(assetType);
    }

    /// <summary>
    ///     Extensions that helps get blobs based on a contentreference. And a name for the individual crop
    ///     Can be used in a model to create a image with a specific crop from the dam system.
    /// </summary>
    /// <param name="contentReference"></param>
    /// <param name="cropName">Name of a crop. Example profile </param>
    /// <returns>Returns a cropped blob with the asset</returns>
    public static ContentReference? GetCrop(this ContentReference contentReference, string cropName)
    {
        // Every miss in this method returns the original reference, so callers always get
        // something they can render.
        if (ContentReference.IsNullOrEmpty(contentReference) || string.IsNullOrEmpty(cropName))
            return contentReference;

        var contentRepo = ServiceLocator.Current.GetInstance<IContentRepository>();
        var content = contentRepo.Get<IBriveniaImage>(contentReference);
        if (content == null) return contentReference;

        // Takes the first crop whose name contains cropName, ignoring case. For example, "profile"
        // matches "Profile-Wide".
        var result = GetCrops(content).FirstOrDefault(c => c.CropName.ToLower().Contains(cropName.ToLower()));
        if (result == null) return contentReference;

        return result.ContentLink;
    }

    /// <summary>
    ///     Helper method the gets the file that are associated with a particular file entry. It can be used to map into
    ///     variables in the view or in the forms library
    /// </summary>
    /// <param name="helper">Fork of the Html Helper.</param>
    /// <param name="reference">Content Reference to the IImageFile</param>
    /// <param name="Property">Name of the Property to Render</param>
    /// <returns>The Content property value as html</returns>
    public static IHtmlContent MediaProperty(this IHtmlHelper helper,
        ContentReference reference, string Property)
    {
        // A missing property leads to an HtmlString with null content.
        if (reference == null) return null;

        var contentLoader = ServiceLocator.Current.GetInstance<IContentLoader>();
        var content = contentLoader.Get<IContent>(reference);
        var value = content?.Property[Property]?.ToWebString();
        return new HtmlString(value);
    }

    /// <summary>
    ///     Wrapper for a translation localization function that helps translations work from the script and css. Among other
    ///     places
    /// </summary>
    /// <param name="helper">Reference to the form render method</param>
    /// <param name="translationKey">Irrelevant key</param>
    /// <returns></returns>
    public static string UITranslate(this IHtmlHelper helper, string translationKey)
    {
        return UITranslate(LocalizationService.Current, translationKey);
    }

    /// <summary>
    ///     Wrapper for a translation localization function that helps translations work from the script and css. Among other
    ///     places
    /// </summary>
    /// <param name="localizationService"></param>
    /// <param name="translationKey">Irrelevant key</param>
    /// <returns></returns>
    public static string UITranslate(this LocalizationService localizationService, string translationKey)
    {
        var languageAccess = ServiceLocator.Current.GetInstance<IUserInterfaceLanguageAccessor>();
        // Translates using the editor UI language, not the language of the content.
        return localizationService.GetStringByCulture(translationKey, languageAccess.Language);
    }

    public static string ToCacheKey(this ContentReference contentReference, int languageId,
        string additionalKey = "")
    {
        // Negative ids and the provider entry point get a "folder" prefix. For example, ID -5,
        // provider "x", language 1 and no additional key give "folder_-5_x_1_". An ordinary ID 42
        // gives "_42_x_1_".
        var contentKey = contentReference.ID < 0 || contentReference.ID == BriveniaContentProvider.GetEntryPoint().ID ? "folder" : "";


        return $"{contentKey}_{contentReference.ID}_{contentReference.ProviderName}_{languageId}_{additionalKey}";
    }

    /// <summary>
    /// Returns null for a null or empty key. Otherwise the key is parsed by CacheKeyStructure.
    /// </summary>
    public static CacheKeyStructure ReverseFolderCacheKey(this string cacheKey)
    {
        if (string.IsNullOrEmpty(cacheKey)) return null;

        return new CacheKeyStructure(cacheKey);
    }

    /// <summary>
    /// Keyed by the attribute Guid. When two properties share a Guid, TryAdd keeps the first one.
    /// </summary>
    public static IDictionary<string, PropertyInfo> MatchingPropertyWithDAM(
        this IBriveniaContent content)
    {
        var briveniaTypeProperty = new ConcurrentDictionary<string, PropertyInfo>();
        var matchingProps = content.GetType().GetPropertiesWithBriveniaAttribute();

        matchingProps.ToList().ForEach(pi =>
        {
            var attribute = pi.GetCustomAttribute<BriveniaMetafieldAttribute>(true);
            briveniaTypeProperty.TryAdd(attribute.Guid, pi);
        });

        return briveniaTypeProperty;
    }

    public static MediaFormat BriveniaMediaFormat(this PropertyInfo pi)
    {
        var attributeInstance = pi.GetCustomAttribute<BriveniaMediaFormatAttribute>();

        if (attributeInstance is null)
        {
            return null;
        }

        var briveniaClient = ServiceLocator.Current.GetInstance<IBriveniaClient>();

        // A Guid on the attribute takes precedence over MediaFormatId. new Guid throws
        // FormatException if the string is not a valid Guid.
        if (!string.IsNullOrEmpty(attributeInstance.Guid))
        {
            var mediaFormat =
                briveniaClient.Configuration.MediaFormats.FirstOrDefault(mf =>
                    mf.guid.Equals(new Guid(attributeInstance.Guid)));
            if (!(mediaFormat is null))
            {
                return mediaFormat;
            }
        }

        // Used when no Guid is set or no format matches it. Returns null if no format matches the
        // id either.
        return briveniaClient.Configuration.MediaFormats.FirstOrDefault(mf =>
                mf.MediaFormatId == attributeInstance.MediaFormatId);
    }

    public static bool IsDownloadingRequest(this HttpContext httpContext)
    {
        // Compares the remaining route path with "download", ignoring case.
        var routeContent = httpContext.Features.Get<IContentRouteFeature>().RoutedContentData;

        return routeContent.RemainingPath?.ToLower() == "download";
    }

    public static bool IsUniqueConstraintViolation(this DbUpdateException e)
    {
        // Looks at the inner exception and the one below it, since the SqlException may be wrapped
        // once more.
        var sqlException = e.InnerException as SqlException ??
                           e.InnerException?.InnerException as SqlException;

        // 2601 and 2627 are the SQL Server error numbers for a duplicate key in a unique index and
        // for a violated unique or primary key constraint.
        return sqlException is not null &&
               (sqlException.Number == 2601 || sqlException.Number == 2627);
    }

    public static string ToHtmlString(this IHtmlContent content)
    {
        // An HtmlString returns its raw value as it is. Other content is written out using
        // HtmlEncoder.Default.
        if (content is HtmlString str)
        {
            return str.Value;
        }

        using var writer = new StringWriter();
        content.WriteTo(writer, HtmlEncoder.Default);
        return writer.ToString();
    }
}
