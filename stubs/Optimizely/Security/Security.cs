// Stand-in for Optimizely CMS 12 (EPiServer.Security): access levels, content access lists and the current principal.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Security
{
    [Flags]
    public enum AccessLevel { NoAccess = 0, Read = 1, Create = 2, Edit = 4, Delete = 8, Publish = 16, Administer = 32, FullAccess = 63 }

    /// <summary>
    /// Only Role is defined; Optimizely also has User and VisitorGroup entity types.
    /// </summary>
    public enum SecurityEntityType { Role }

    public class AccessControlEntry
    {
        public AccessControlEntry(string name, AccessLevel access) : this(name, access, SecurityEntityType.Role) { }
        public AccessControlEntry(string name, AccessLevel access, SecurityEntityType entityType) { Name = name; Access = access; EntityType = entityType; }
        public string Name { get; }
        public AccessLevel Access { get; }
        public SecurityEntityType EntityType { get; }
    }

    public interface IContentSecurityDescriptor
    {
        IEnumerable<AccessControlEntry> Entries { get; }
        void AddEntry(AccessControlEntry entry);
        void RemoveEntry(AccessControlEntry entry);
        bool HasAccess(IPrincipal principal, AccessLevel access);
    }

    public interface IContentSecurable
    {
        IContentSecurityDescriptor GetContentSecurityDescriptor();
    }

    public class ContentAccessControlList : IContentSecurityDescriptor
    {
        private readonly List<AccessControlEntry> _entries = new List<AccessControlEntry>();
        public IEnumerable<AccessControlEntry> Entries => _entries;
        public void AddEntry(AccessControlEntry entry) { _entries.RemoveAll(e => e.Name == entry.Name); _entries.Add(entry); }
        public void RemoveEntry(AccessControlEntry entry) => _entries.Remove(entry);

        public bool HasAccess(IPrincipal principal, AccessLevel access) => _entries.Any(e => (e.Access & access) == access && Matches(e, principal));

        /// <summary>
        /// Entries match only by role name or Everyone, whatever their EntityType, so an entry
        /// naming a user never matches here, unlike Optimizely, which matches user entries by user
        /// name.
        /// </summary>
        private static bool Matches(AccessControlEntry entry, IPrincipal principal) => entry.Name == EveryoneRole.RoleName || principal?.IsInRole(entry.Name) == true;

        public ContentAccessControlList Copy()
        {
            var copy = new ContentAccessControlList();
            copy._entries.AddRange(_entries);
            return copy;
        }
    }

    public static class EveryoneRole { public const string RoleName = "Everyone"; }

    public static class PrincipalInfo
    {
        private static readonly IPrincipal Anonymous = new ClaimsPrincipal(new ClaimsIdentity());

        public static IPrincipal CurrentPrincipal =>
            (ServiceLocator.Current?.GetService(typeof(IHttpContextAccessor)) as IHttpContextAccessor)?.HttpContext?.User ?? Anonymous;


    }

    /// <summary>Permission checks of the CMS (plain: the connector only hands it on to its base class).</summary>
    public class PermissionService { }
}
