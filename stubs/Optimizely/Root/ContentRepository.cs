// Stand-in for Optimizely CMS 12 (EPiServer): content loader/repository interfaces and content events.
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContentData;
        T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData;
        T Get<T>(Guid contentGuid) where T : IContentData;
        bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData;
        bool TryGet<T>(ContentReference contentLink, ILanguageSelector selector, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData;
        IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector);
    }

    /// <summary>
    /// Optimizely's IContentRepository also offers Delete and Move, which this stub leaves out.
    /// </summary>
    public interface IContentRepository : IContentLoader
    {
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        ContentReference Save(IContent content, SaveAction action);
        T GetDefault<T>(ContentReference parentLink) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData;
        T GetDefault<T>(ContentReference parentLink, int contentTypeID, ILanguageSelector selector) where T : IContentData;
        ContentReference Copy(ContentReference source, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess, bool publishOnDestination);
    }

    public class ContentEventArgs : EventArgs
    {
        public ContentEventArgs(IContent content) { Content = content; ContentLink = content?.ContentLink; }
        public IContent Content { get; set; }
        public ContentReference ContentLink { get; set; }
    }

    public interface IContentEvents
    {
        /// <summary>
        /// Only PublishedContent is declared; Optimizely's IContentEvents also raises events such
        /// as SavingContent, PublishingContent and DeletedContent.
        /// </summary>
        event EventHandler<ContentEventArgs> PublishedContent;
    }
}
