// Stand-in for Optimizely CMS 12 (EPiServer.Enterprise): export and import of content trees with their transfer events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Enterprise.Transfer;
using EPiServer.Framework.Blobs;
using EPiServer.Security;

namespace EPiServer.Enterprise.Transfer
{
    public interface ITransferContext
    {
        IList<ExportSource> SourceRoots { get; }
        bool KeepIdentity { get; }
        IDictionary<Guid, Guid> LinkGuidMap { get; }
        bool IsAborting { get; }
        void Abort();
    }

    public class TransferContext : ITransferContext
    {
        public IList<ExportSource> SourceRoots { get; } = new List<ExportSource>();
        public bool KeepIdentity { get; set; }
        public IDictionary<Guid, Guid> LinkGuidMap { get; } = new Dictionary<Guid, Guid>();
        public bool IsAborting { get; private set; }
        public void Abort() => IsAborting = true;
    }
}

namespace EPiServer.Enterprise
{
    public delegate void TransferEventHandler<in TEventArgs>(ITransferContext transferContext, TEventArgs e);

    public class ExportSource
    {
        public ExportSource(ContentReference contentLink) { ContentLink = contentLink; }
        public ContentReference ContentLink { get; }
    }

    public class DataExporterContextEventArgs : EventArgs { }

    public class FileExportingEventArgs : CancelEventArgs
    {
        public FileExportingEventArgs(string providerName) { ProviderName = providerName; }
        /// <summary>The exported blob's id (its provider is the id's authority).</summary>
        public string ProviderName { get; }
    }

    public class ContentImportingEventArgs : EventArgs { }

    public interface IDataExportEvents
    {
        event TransferEventHandler<DataExporterContextEventArgs> Starting;
        event TransferEventHandler<FileExportingEventArgs> BlobExporting;
    }

    public interface IDataImportEvents
    {
        event TransferEventHandler<ContentImportingEventArgs> ContentImporting;
    }

    public class TransferResult
    {
        public bool Aborted { get; set; }
        public List<Guid> Content { get; } = new List<Guid>();
        public int Blobs { get; set; }
        public int SkippedBlobs { get; set; }
    }

    /// <summary>Writes a content tree as a JSON package: type, simple properties, references as GUIDs, the files of referenced media.</summary>
    public class DataExporter : IDataExportEvents
    {
        private readonly IContentRepository _repository;
        public DataExporter(IContentRepository repository) { _repository = repository; }

        public event TransferEventHandler<DataExporterContextEventArgs> Starting;
        public event TransferEventHandler<FileExportingEventArgs> BlobExporting;

        public TransferResult Export(Stream stream, IEnumerable<ExportSource> sourceRoots)
        {
            var context = new TransferContext();
            foreach (var root in sourceRoots) context.SourceRoots.Add(root);
            var result = new TransferResult();
            Starting?.Invoke(context, new DataExporterContextEventArgs());
            if (result.Aborted = context.IsAborting) return result;

            var items = new JsonArray();
            var files = new JsonObject();
            JsonObject ExportBlob(Blob blob)
            {
                var args = new FileExportingEventArgs(blob.ID.ToString());
                BlobExporting?.Invoke(context, args);
                if (args.Cancel) { result.SkippedBlobs++; return null; }
                try { using var read = blob.OpenRead(); using var copy = new MemoryStream(); read.CopyTo(copy); result.Blobs++; return new JsonObject { ["blob"] = Convert.ToBase64String(copy.ToArray()), ["ext"] = Path.GetExtension(blob.ID.AbsolutePath) }; }
                catch (Exception) { return null; }
            }
            void Add(IContent content, Guid parentGuid)
            {
                var properties = new JsonObject();
                // Only values that are strings, ints, bools, doubles, DateTimes, string sequences
                // or content references are written. Values of any other type, such as XHTML
                // strings or content areas, are dropped here, whereas Optimizely's export carries
                // them.
                foreach (var property in content.Property)
                {
                    if (property.Name is nameof(IContent.ContentLink) or nameof(IContent.ParentLink) or nameof(IContent.ContentGuid) or nameof(IContent.ContentTypeID)) continue;
                    var value = property.Value;
                    if (value is ContentReference reference) properties[property.Name] = new JsonObject { ["ref"] = GuidOf(reference) };
                    else if (value is string or int or bool or double or DateTime or IEnumerable<string>) properties[property.Name] = JsonSerializer.SerializeToNode(value);
                }
                items.Add(new JsonObject { ["guid"] = content.ContentGuid, ["parent"] = parentGuid, ["type"] = content.GetType().AssemblyQualifiedName, ["properties"] = properties });
                // The files of the media the content references go with it.
                foreach (var link in SoftLinkIndexer.GetLinks(content))
                    if (_repository.TryGet(link.ReferencedContentLink, out IContentMedia media))
                        foreach (var file in media.Property.Select(p => p.Value).OfType<Blob>().Where(b => !files.ContainsKey(b.ID.ToString())))
                            if (ExportBlob(file) is { } exported) files[file.ID.ToString()] = exported;
                foreach (var child in _repository.GetChildren<IContent>(content.ContentLink)) Add(child, content.ContentGuid);
            }
            foreach (var root in context.SourceRoots) Add(_repository.Get<IContent>(root.ContentLink), Guid.Empty);
            JsonSerializer.Serialize(stream, new JsonObject { ["content"] = items, ["files"] = files });
            return result;
        }

        private string GuidOf(ContentReference reference) =>
            !ContentReference.IsNullOrEmpty(reference) && _repository.TryGet(reference, out IContent content) ? content.ContentGuid.ToString() : null;
    }

    /// <summary>Reads a package of DataExporter under a destination: new GUIDs (unless identity is kept or a handler maps a GUID to itself), references remapped.</summary>
    public class DataImporter : IDataImportEvents
    {
        private readonly IContentRepository _repository;
        private readonly IContentTypeRepository _types;
        public DataImporter(IContentRepository repository, IContentTypeRepository types) { _repository = repository; _types = types; }

        public event TransferEventHandler<ContentImportingEventArgs> ContentImporting;

        public TransferResult Import(Stream stream, ContentReference destinationRoot, bool keepIdentity)
        {
            var items = JsonNode.Parse(stream)["content"].AsArray().Select(n => n.AsObject()).ToList();
            var context = new TransferContext { KeepIdentity = keepIdentity };
            var referenced = items.SelectMany(i => i["properties"].AsObject().Select(p => (p.Value as JsonObject)?["ref"]))
                .Where(n => n != null).Select(n => Guid.Parse((string)n));
            foreach (var guid in items.Select(i => (Guid)i["guid"]).Concat(referenced).Distinct())
                context.LinkGuidMap[guid] = keepIdentity ? guid : Guid.NewGuid();

            var result = new TransferResult();
            var created = new Dictionary<Guid, ContentReference>();
            foreach (var item in items)
            {
                var guid = (Guid)item["guid"];
                ContentImporting?.Invoke(context, new ContentImportingEventArgs());
                if (result.Aborted = context.IsAborting) return result;
                var type = Type.GetType((string)item["type"]);
                var parent = created.TryGetValue((Guid)item["parent"], out var p) ? p : destinationRoot;
                var content = _repository.GetDefault<IContent>(parent, _types.Load(type).ID);
                content.ContentGuid = context.LinkGuidMap[guid];
                foreach (var (name, value) in item["properties"].AsObject())
                {
                    var property = content.Property[name];
                    if (property == null || value == null) continue;
                    if (value is JsonObject r && r.ContainsKey("ref")) property.Value = Resolve(context, r["ref"]);
                    else property.Value = value.Deserialize(property.PropertyValueType);
                }
                created[guid] = _repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
                result.Content.Add(content.ContentGuid);
            }
            return result;
        }

        private ContentReference Resolve(ITransferContext context, JsonNode guid)
        {
            if (guid == null || !context.LinkGuidMap.TryGetValue(Guid.Parse((string)guid), out var target)) return ContentReference.EmptyReference;
            try { return _repository.Get<IContent>(target).ContentLink; }
            catch (Exception) { return ContentReference.EmptyReference; }
        }
    }
}
