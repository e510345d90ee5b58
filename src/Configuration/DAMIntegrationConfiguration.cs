/*
 * Plain settings classes that the options binder fills; a member keeps its default when its key is
 * absent. The lists and the webhook element start non-null, so readers can enumerate them without
 * null checks. Connection and Cache stay null when their sections are missing.
 */
using System.Collections.Generic;
using Brivenia.Optimizely.Constants.Enums;

namespace Brivenia.Optimizely.Configuration
{
    /// <summary>
    /// The connector's settings, bound from the "Brivenia" configuration section.
    /// </summary>
    public class DAMIntegrationConfiguration
    {
        /// <summary>
        /// Connection has no default, so BriveniaClientConfiguration.Baseurl is null until a base
        /// url is configured.
        /// </summary>
        public BriveniaConnection Connection { get; set; }
        public string Name { get; set; } = "Brivenia";
        public bool AutoAttach { get; set; }
        public string AutoAttachName { get; set; } = "Brivenia";
        public string BaseGuid { get; set; }
        public string DatabaseName { get; set; } = "EPiServerDB";
        public string MediaManagerUrl { get; set; }
        public bool IsReadOnlyUser { get; set; }
        public bool ForceDefaultLanguage { get; set; }
        public string DefaultImageMediaFormat { get; set; } = "0";
        public int DefaultVideoMediaformat { get; set; }
        public VideoPlaybackType VideoPlaybackType { get; set; }
        public string VideoCdnBaseUrl { get; set; }
        public CacheElement Cache { get; set; }
        public BriveniaWebhookElement BriveniaWebhook { get; set; } = new BriveniaWebhookElement();
        public List<RoleMappingElement> RoleMappings { get; set; } = new List<RoleMappingElement>();
        public List<FallbackIconMappingElement> FallbackIconMappings { get; set; } = new List<FallbackIconMappingElement>();
        public List<string> ValidFullSearchNamespaces { get; set; } = new List<string>();
    }

    public class BriveniaWebhookElement
    {
        /// <summary>
        /// BriveniaIntegrationAuthorizedFilter rejects every request while this is null or empty.
        /// Otherwise it requires the Authorization header to equal it exactly, case included.
        /// </summary>
        public string Guid { get; set; }
        public string SiteUrl { get; set; }
        public List<int> Subscriptions { get; set; } = new List<int>();
        public bool DeleteBlob { get; set; }
    }

    public class RoleMappingElement
    {
        public string BriveniaRole { get; set; }
        public List<string> EpiserverRoles { get; set; } = new List<string>();
    }

    public class FallbackIconMappingElement
    {
        public string DocumentType { get; set; }
        public List<string> Extensions { get; set; } = new List<string>();
    }
}
