// Stand-in for Optimizely CMS 12 (EPiServer.Core): content interfaces and the base content classes (folders, media, pages).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using EPiServer.Data.Entity;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web.Routing;

namespace EPiServer.Core
{
    /// <summary>
    /// Only four statuses are defined in this stub; CMS also has Rejected, CheckedIn,
    /// DelayedPublish and AwaitingApproval, with these four keeping the same numbers.
    /// </summary>
    public enum VersionStatus { NotCreated = 0, CheckedOut = 2, Published = 4, PreviouslyPublished = 5 }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
        int ContentTypeID { get; set; }
    }

    public interface IVersionable
    {
        VersionStatus Status { get; set; }
        bool IsPendingPublish { get; set; }
        DateTime? StartPublish { get; set; }
    }

    public interface IChangeTrackable
    {
        DateTime Changed { get; set; }
        string ChangedBy { get; set; }
        DateTime Created { get; set; }
        string CreatedBy { get; set; }
        DateTime Saved { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
    }

    public interface IBinaryStorable
    {
        Blob BinaryData { get; set; }
        Uri BinaryDataContainer { get; }
    }

    public interface IContentMedia : IContent, IBinaryStorable, IRoutable
    {
        Blob Thumbnail { get; set; }
        string MimeType { get; }
    }

    public interface IContentImage : IContentMedia { }
    public interface IContentVideo : IContentMedia { }

    /// <summary>A property of a content item, read and written through the model's C# property of the same name.</summary>
    public class PropertyData
    {
        private readonly object _owner;
        private readonly PropertyInfo _info;
        /// <summary>
        /// Values are read and written through reflection on the model's public properties in this
        /// stub, unlike CMS, where PropertyData is abstract and each property type subclasses it to
        /// hold its own value.
        /// </summary>
        public PropertyData(object owner, PropertyInfo info) { _owner = owner; _info = info; }
        public string Name => _info.Name;
        public Type PropertyValueType => _info.PropertyType;
        public object Value { get => _info.GetValue(_owner); set => _info.SetValue(_owner, value); }
        public virtual string ToWebString() => Value is IEnumerable list && Value is not string ? string.Join(",", list.Cast<object>()) : Value?.ToString();
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly object _owner;
        public PropertyDataCollection(object owner) { _owner = owner; }

        private IEnumerable<PropertyInfo> Infos => _owner.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.Name != nameof(IContentData.Property));

        public PropertyData this[string name]
        {
            get
            {
                var info = Infos.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return info == null ? null : new PropertyData(_owner, info);
            }
        }

        public IEnumerator<PropertyData> GetEnumerator() => Infos.Select(p => new PropertyData(_owner, p)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class ContentData : IContentData, IReadOnly
    {
        private PropertyDataCollection _property;
        public PropertyDataCollection Property => _property ??= new PropertyDataCollection(this);

        public bool IsReadOnly { get; private set; }
        /// <summary>
        /// Only the flag is set here and the setters stay writable, unlike CMS, where writing to
        /// content made read-only throws.
        /// </summary>
        public virtual void MakeReadOnly() => IsReadOnly = true;

        public virtual object CreateWritableClone()
        {
            var clone = (ContentData)MemberwiseClone();
            clone.IsReadOnly = false;
            clone._property = null;
            if (clone is IContent content && content.ContentLink != null) content.ContentLink = new ContentReference(content.ContentLink.ID, content.ContentLink.WorkID, content.ContentLink.ProviderName);
            if (clone is ContentBase cb) cb.CopySecurityDescriptor();
            return clone;
        }
    }

    /// <summary>Common base of host content: identity, tracking, language, route segment and access list.</summary>
    public abstract class ContentBase : ContentData, IContent, IChangeTrackable, ILocalizable, IRoutable, IContentSecurable
    {
        private ContentAccessControlList _acl = new ContentAccessControlList();

        public virtual string Name { get; set; }
        public virtual ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public virtual ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public virtual Guid ContentGuid { get; set; }
        public virtual int ContentTypeID { get; set; }
        public virtual DateTime Changed { get; set; }
        public virtual string ChangedBy { get; set; }
        public virtual DateTime Created { get; set; }
        public virtual string CreatedBy { get; set; }
        public virtual DateTime Saved { get; set; }
        public virtual CultureInfo Language { get; set; }
        public virtual string RouteSegment { get; set; }

        public virtual IContentSecurityDescriptor GetContentSecurityDescriptor() => _acl;
        internal void CopySecurityDescriptor() => _acl = _acl.Copy();
    }

    public class ContentFolder : ContentBase { }

    public abstract class VersionableContentBase : ContentBase, IVersionable
    {
        public virtual VersionStatus Status { get; set; }
        public virtual bool IsPendingPublish { get; set; }
        public virtual DateTime? StartPublish { get; set; }
    }

    public class MediaData : VersionableContentBase, IContentMedia
    {
        public virtual Blob BinaryData { get; set; }
        public virtual Blob Thumbnail { get; set; }
        public virtual Uri BinaryDataContainer => Blob.GetContainerIdentifier(ContentGuid);
        private static readonly Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider MimeTypes = new();
        public virtual string MimeType => Name != null && MimeTypes.TryGetContentType(Name, out var type) ? type : "application/octet-stream";
    }

    public class ImageData : MediaData, IContentImage { }
    public class VideoData : MediaData, IContentVideo { }
    public class PageData : VersionableContentBase { }
}
