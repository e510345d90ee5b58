// Stand-in for Optimizely CMS 12 (EPiServer.Framework.Blobs): blobs, blob providers, the blob factory and the file blob provider.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework.Blobs
{
    /// <summary>A binary addressed by epi.fx.blob://{provider}/{container}/{name}.</summary>
    public class Blob
    {
        public const string UriScheme = "epi.fx.blob";
        public const string DefaultProvider = "default";

        public Blob(Uri id) { ID = id; }
        public Uri ID { get; }

        public virtual Stream OpenRead() => throw new NotSupportedException();
        public virtual Stream OpenWrite() => throw new NotSupportedException();
        public virtual void Write(Stream data)
        {
            using var target = OpenWrite();
            data.CopyTo(target);
        }

        public static Uri GetContainerIdentifier(Guid containerIdentifier) => GetContainerIdentifier(DefaultProvider, containerIdentifier);
        public static Uri GetContainerIdentifier(string providerName, Guid containerIdentifier) =>
            new Uri($"{UriScheme}://{providerName}/{containerIdentifier:N}/");
        public static Uri GetContainerIdentifier(Uri blobIdentifier) =>
            new Uri($"{UriScheme}://{blobIdentifier.Authority}/{blobIdentifier.Segments[1].TrimEnd('/')}/");
        public static Uri NewBlobIdentifier(Uri containerIdentifier, string extension) =>
            new Uri(containerIdentifier, Guid.NewGuid().ToString("N") + extension);
    }

    public abstract class BlobProvider
    {
        public abstract Blob GetBlob(Uri id);
        public virtual Blob CreateBlob(Uri id, string extension) => GetBlob(Blob.NewBlobIdentifier(Blob.GetContainerIdentifier(id), extension));
        public abstract void Delete(Uri id);
    }

    public interface IBlobFactory
    {
        Blob GetBlob(Uri id);
        Blob CreateBlob(Uri id, string extension);
        void Delete(Uri id);
    }

    public class BlobProviderOptions
    {
        public Dictionary<string, Type> Providers { get; } = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Routes each blob id to the provider named by the id's authority.</summary>
    public class DefaultBlobFactory : IBlobFactory
    {
        private readonly Dictionary<string, BlobProvider> _providers = new Dictionary<string, BlobProvider>(StringComparer.OrdinalIgnoreCase);

        public DefaultBlobFactory(Microsoft.Extensions.Options.IOptions<BlobProviderOptions> options, IServiceProvider services)
        {
            foreach (var (name, type) in options.Value.Providers) _providers[name] = (BlobProvider)ActivatorUtilities.CreateInstance(services, type);
        }

        public BlobProvider GetProvider(Uri id) => _providers[id.Authority];

        public Blob GetBlob(Uri id) => GetProvider(id).GetBlob(id);
        public Blob CreateBlob(Uri id, string extension) => GetProvider(id).CreateBlob(id, extension);
        public void Delete(Uri id) => GetProvider(id).Delete(id);
    }

    public class FileBlob : Blob
    {
        public FileBlob(Uri id, string filePath) : base(id) { FilePath = filePath; }
        public string FilePath { get; }
        public override Stream OpenRead() => new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        public override Stream OpenWrite()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            return new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
        }
    }

    /// <summary>Keeps blobs as files under {content root}/App_Data/blobs/{container}/{name}.</summary>
    public class FileBlobProvider : BlobProvider
    {
        public FileBlobProvider(Microsoft.Extensions.Hosting.IHostEnvironment environment)
        {
            Path = System.IO.Path.Combine(environment.ContentRootPath, "App_Data", "blobs");
        }

        public string Path { get; set; }

        public override Blob GetBlob(Uri id) =>
            new FileBlob(id, System.IO.Path.Combine(new[] { Path }.Concat(id.Segments.Skip(1).Select(s => Uri.UnescapeDataString(s.TrimEnd('/')))).ToArray()));

        /// <summary>
        /// Only a single file is removed: a container id (ending in a slash) maps to a folder,
        /// which File.Exists does not match, so nothing is deleted, unlike the CMS's file blob
        /// provider, which removes the container's folder with its blobs.
        /// </summary>
        public override void Delete(Uri id)
        {
            var target = ((FileBlob)GetBlob(id)).FilePath;
            if (File.Exists(target)) File.Delete(target);
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using EPiServer.Framework.Blobs;

    public static class BlobServiceCollectionExtensions
    {
        public static IServiceCollection AddBlobProvider<TProvider>(this IServiceCollection services, string name) where TProvider : BlobProvider =>
            services.Configure<BlobProviderOptions>(o => o.Providers[name] = typeof(TProvider));
    }
}
