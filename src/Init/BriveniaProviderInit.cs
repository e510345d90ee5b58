/*
 * Startup module that loads the Brivenia translations, registers or looks up the content provider
 * named "DIGI", initializes the Brivenia client and hooks import, export and publish events.
 * Everything after the translations needs DAMIntegrationConfiguration options to be registered;
 * without them Initialize returns and no provider, client or handler is set up. The export
 * handlers keep Brivenia blobs and the Brivenia root folder out of export packages, the import
 * handler keeps the GUIDs of existing Brivenia items, and the publish handler passes linked DIGI
 * items to the client. Last, the Brivenia server version is compared with the required
 * major.minor, and editors are notified when the server's version is lower.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Enterprise.Transfer;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using JetBrains.Annotations;
using Microsoft.Extensions.Options;

namespace Brivenia.Optimizely.Init;

/// <summary>
///     Initializing module for brivenia provider. Will initialize custom provider if configuration allows for it
/// </summary>
[UsedImplicitly]
[InitializableModule]
[ModuleDependency(typeof(InitializationModule), typeof(FrameworkInitialization))]
public class BriveniaProviderInit : IInitializableModule
{
    /// <summary>
    /// Set during Initialize and used by the publish handler; it stays null when configuration is
    /// missing, but then no handler is attached either.
    /// </summary>
    private IBriveniaClient? Client;

    /// <summary>
    /// Options value read in Initialize; the export handler compares the root folder name with its
    /// AutoAttachName.
    /// </summary>
    private DAMIntegrationConfiguration _configuration { get; set; }

    /// <summary>
    /// Stays null without configuration, which the import and export handlers check before they use
    /// it.
    /// </summary>
    private IContentLoader loader { get; set; }

    public void Initialize(InitializationEngine context)
    {
        // Adds the embedded English XML resource as a localization provider named "Brivenia", but
        // only when the service accepts providers, so the /brivenia/... keys used below and by
        // UITranslate resolve.
        if (ServiceLocator.Current.GetInstance<LocalizationService>() is ProviderBasedLocalizationService localizationService)
        {
            var translations = new EPiServer.Framework.Localization.XmlResources.XmlLocalizationProvider { Name = "Brivenia" };
            translations.Load(new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(Properties.Resources.Brivenia_Episerver_EN)));
            localizationService.AddProvider(translations);
        }

        // Without registered options the module stops here.
        if (!ServiceLocator.Current.TryGetExistingInstance(
                out IOptions<DAMIntegrationConfiguration> settingsOptions))
        {
            return;
        }

        _configuration = settingsOptions.Value;

        loader = ServiceLocator.Current.GetInstance<IContentLoader>();

        var providers = context.Locate.Advanced.GetInstance<IContentProviderManager>();
        BriveniaContentProvider? briveniaContentProvider = null;
        var briveniaRoot = ContentReference.EmptyReference;
        // With AutoAttach, the entry point folder named by AutoAttachName is created and a new
        // provider is registered on it; otherwise the provider already registered under "DIGI" is
        // taken from the map.
        if (_configuration.AutoAttach)
        {
            briveniaContentProvider = new BriveniaContentProvider();
            var arguments = new NameValueCollection();

            // The version part is stripped so the EntryPoint argument names the folder itself
            // rather than one of its versions.
            briveniaRoot = BriveniaContentProvider.CreateEntryPoint(_configuration.AutoAttachName).ContentLink
                .ToReferenceWithoutVersion();

            arguments.Add("EntryPoint", briveniaRoot.ToString());
            arguments.Add("Capabilities", "Create,Edit,Search,MultiLanguage,Security");
            // "DIGI" is the provider name that the publish handler filters soft links on.
            briveniaContentProvider.Initialize("DIGI", arguments);


            providers.ProviderMap.AddProvider(briveniaContentProvider);
        }
        else
        {
            briveniaContentProvider = (BriveniaContentProvider)providers.ProviderMap.GetProvider("DIGI");

            briveniaRoot = briveniaContentProvider.EntryPoint;
        }

        // The client is resolved and initialized before the handlers and the version check that
        // call it.
        Client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
        Client.Initialize();
        
        var export = ServiceLocator.Current.GetInstance<IDataExportEvents>();


        export.BlobExporting += DataExportEvents_BlobExporting;
        export.Starting += DataExportEvents_Starting;


        var import = ServiceLocator.Current.GetInstance<IDataImportEvents>();

        import.ContentImporting += DataImportEvents_ContentImporting;

        // Publish events are attached only after every module has initialized, in
        // Context_InitComplete.
        context.InitComplete += Context_InitComplete;

        var systemVersion = Client.GetBriveniaSystemVersion();
        if (systemVersion != null && systemVersion.Success && systemVersion.Result != null &&
            !string.IsNullOrEmpty(systemVersion.Result.Version))
        {
            var requiredVersion = new Version(GlobalConstants.BRIVENIA_VERSION_MAJOR,
                GlobalConstants.BRIVENIA_VERSION_MINOR);
            var versionParts = systemVersion.Result.Version.Split('.');
            // Only major and minor are compared, and a version string without a dot skips the
            // check. Example: if the required version were 5.3, a server reporting "5.2.1" yields
            // 5.2, which compares lower and triggers the log entry and the editor notification.
            if (versionParts.Length > 1 &&
                new Version(Convert.ToInt32(versionParts[0]), Convert.ToInt32(versionParts[1]))
                    .CompareTo(requiredVersion) < 0)
            {
                var notificationType = LocalizationService.Current.UITranslate(
                    "/brivenia/messages/notification/type/brivenianotification");
                var notificationSubject = LocalizationService.Current.UITranslate(
                    "/brivenia/messages/notification/subject/versioncheck");
                // The content template receives the required major, the required minor and the
                // reported version string as its format arguments.
                var notificationContent = string.Format(
                    LocalizationService.Current.UITranslate("/brivenia/messages/notification/content/versioncheck"),
                    GlobalConstants.BRIVENIA_VERSION_MAJOR, GlobalConstants.BRIVENIA_VERSION_MINOR,
                    systemVersion.Result.Version);

                LogManager.GetLogger(GetType()).Information(notificationContent);
                Client.NotifyEditor(notificationType, notificationSubject, notificationContent, "");
            }
        }
    }

    private void Context_InitComplete(object? sender, EventArgs e)
    {
        var contentEvents = ServiceLocator.Current.GetInstance<IContentEvents>();

        // This event handler is used if the editor adds an media file necessary to a forum, a comment or something else. The brivenia API should then be aware of the media file and add it to the CMS
        contentEvents.PublishedContent += Events_PublishedContent;
    }

    private void Events_PublishedContent(object? sender, ContentEventArgs e)
    {
        // Brivenia items themselves are skipped; only other content that links to them is
        // examined.
        if (e.Content is IBriveniaContent)
        {
            return;
        }

        // Collects the IDs of each soft-linked item served by the "DIGI" provider so the client
        // can store them; duplicates are not removed here.
        var list = ServiceLocator.Current.GetInstance<IContentSoftLinkRepository>()
            .Load(e.ContentLink)
            .Where(sl => sl.ReferencedContentLink.ProviderName == "DIGI").Select(x => x.ReferencedContentLink.ID).ToList();
        // No client call is made when the published content links to no Brivenia items.
        if (list.Any())
        {
            Client
                .AddContentToDb(list);
        }
    }

    private void DataExportEvents_Starting(ITransferContext transferContext, DataExporterContextEventArgs e)
    {
        // Only the first source root is checked: when it is the Brivenia entry point and its
        // folder carries the AutoAttachName, the whole export is aborted.
        if (transferContext.SourceRoots.Count > 0 && loader != null)
        {
            var source = transferContext.SourceRoots.First();
            if (source.ContentLink.ID == BriveniaContentProvider.GetEntryPoint().ID &&
                loader.Get<ContentFolder>(source.ContentLink).Name == _configuration.AutoAttachName)
                transferContext.Abort();
        }
    }

    private void DataImportEvents_ContentImporting(ITransferContext transferContext, ContentImportingEventArgs e)
    {
        // When identities are kept no GUIDs are remapped, so there is nothing to restore.
        if (transferContext.KeepIdentity || loader == null) return;

        var newLinkMaps = new Dictionary<Guid, Guid>();

        // For each GUID the import would replace, an existing Brivenia item with the original GUID
        // is mapped back to itself, so imported content keeps pointing at that DAM item rather
        // than at a new GUID.
        foreach (var link in
                 transferContext.LinkGuidMap.Where(l =>
                     l.Key != l.Value)) // Enter only when it's necessary to remap
        {
            if (loader.TryGet(link.Key, out IContent content) && content is IBriveniaContent)
            {
                newLinkMaps.Add(link.Key, link.Key);
            }
        }

        // Changes are collected first and written afterwards so that LinkGuidMap is not modified
        // while it is being enumerated.
        if (newLinkMaps.Any())
        {
            foreach (var pair in newLinkMaps)
            {
                transferContext.LinkGuidMap[pair.Key] = pair.Value;
            }
        }
    }

    private void DataExportEvents_BlobExporting(ITransferContext transferContext, FileExportingEventArgs e)
    {
        // Prevent export of brivenia files.
        var uri = new Uri(e.ProviderName);
        // The provider name is parsed as a URI, and the blob is cancelled when that URI's
        // authority is "brivenia".
        if (uri.Authority == "brivenia")
        {
            e.Cancel = true;
        }
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
