/*
 * Converts between Brivenia asset and folder ids and Optimizely content references, GUIDs and blob
 * URIs. Content references use the provider name "DIGI", and folder ids are stored negated. Id
 * GUIDs start from the configured BaseGuid and overwrite its leading bytes with the id, and also a
 * language id in one variant. IdFromGuid reads the first four bytes back, and IsGuidOk checks that
 * the last eight bytes still match the base. Blob GUIDs are instead an MD5 hash over the base and
 * the asset fields. GetMetadataValueByTypeId turns a field value into the update model for its
 * data type.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;
using Brivenia.Models.Metadata;
using Brivenia.Optimizely.Configuration;

namespace Brivenia.Optimizely.Helpers.Internal
{
    public static class BlobHelper
    {
        public static Uri GenerateEpiBlobUri(Guid guid, string name)
        {
            // The GUID is written in "N" form: 32 lowercase hex digits with no dashes. Guid.Parse
            // in ExtractAssetInfo accepts that form when reading the URI back.
            return new Uri(string.Format(CultureInfo.InvariantCulture, "{0}://{1}/{2}/{3}", Blob.UriScheme, "default", guid.ToString("N").ToLowerInvariant(), name));
        }

        /// <summary>
        /// The result is deterministic: the same BaseGuid, asset id, format and extension always
        /// give the same GUID. MD5 produces exactly the 16 bytes a Guid needs.
        /// </summary>
        public static Guid GetUniqueAssetIdentifier(string assetId, string mediaFormatId, string extension)
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<DAMIntegrationConfiguration>>();
            var guidPrefix = options.Value.BaseGuid;
            
            return new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes("Asset" + guidPrefix+ assetId + mediaFormatId + extension)));
        }

        public static Uri GenerateEpiBlobUriWithUniqueAssetIdentifier(string assetId, string mediaFormatId, string extension, string assetType)
        {
            // The file name is "{type}-{format}-.{extension}", for example "4-65536-.jpg" for type
            // 4, format 65536 and extension "jpg".
            return GenerateEpiBlobUri(GetUniqueAssetIdentifier(assetId, mediaFormatId, extension), assetType + "-" + mediaFormatId + "-." + extension);
        }

    }

    public static class ConversionHelper
    {
        public static int GetAssetIdFromReference(this EPiServer.Core.ContentReference c)
        {
            // Asset ids are stored unchanged as positive content IDs.
            return c.ID;
        }

        public static int GetFolderIdFromReference(this EPiServer.Core.ContentReference c)
        {
            // Folder content IDs are negative, so negating recovers the folder id: -15 becomes 15.
            return (c.ID * -1);
        }

        public static EPiServer.Core.ContentReference GetReferenceFromAssetId(this int AssetId)
        {
            // Assets are routed to the "DIGI" content provider with their id unchanged.
            return new EPiServer.Core.ContentReference(AssetId, "DIGI");
        }

        public static EPiServer.Core.ContentReference GetReferenceFromFolderId(this int FolderId)
        {
            // This is the inverse of GetFolderIdFromReference: folder 15 becomes content ID -15.
            return new EPiServer.Core.ContentReference(FolderId*-1, "DIGI");
        }

        public static int IdFromGuid(Guid g)
        {
            // Reads the id written into bytes 0–3 by GuidFromId. Both sides use BitConverter's
            // byte order, so GuidFromId(53227) read back here gives 53227.
            return BitConverter.ToInt32(g.ToByteArray().Take(4).ToArray(), 0);
        }

        /// <summary>
        /// Only bytes 8–15 are compared. Bytes 0–7 vary because they hold the id and, where used,
        /// the language id.
        /// </summary>
        public static bool IsGuidOk(Guid g)
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<DAMIntegrationConfiguration>>();
            var guidPrefix = options.Value.BaseGuid;
            
            // new Guid(string) throws if the configured BaseGuid is not valid GUID text.
            var baseGuid = new Guid(guidPrefix);
            byte[] baseGuidBytes = baseGuid.ToByteArray();
            byte[] guidBytes = g.ToByteArray();

            for (int i = 8; i < baseGuidBytes.Length; i++)
            {
                if (baseGuidBytes[i] != guidBytes[i])
                    return false;
            }

            return true;
        }

        public static Guid GuidFromId(this int Id)
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<DAMIntegrationConfiguration>>();
            var guidPrefix = options.Value.BaseGuid;
            
            Guid guid = new Guid(guidPrefix);
            byte[] guidBytes = guid.ToByteArray();
            byte[] idBytes = BitConverter.GetBytes(Id);

            // Four int bytes replace bytes 0–3 of the base. All other bytes keep the base value,
            // so IsGuidOk accepts the result.
            for (int i = 0; i < idBytes.Length; i++)
            {
                guidBytes[i] = idBytes[i];
            }

            return new Guid(guidBytes);
        }

        public static Guid GuidFromIdLanguageId(int Id, int languageId)
        {
            var options = ServiceLocator.Current.GetInstance<IOptions<DAMIntegrationConfiguration>>();
            var guidPrefix = options.Value.BaseGuid;
            var guid = new Guid(guidPrefix);
            var guidBytes = guid.ToByteArray();
            var idBytes = BitConverter.GetBytes(Id);
            var languageArray = BitConverter.GetBytes(languageId);
            // Bytes 0–3 receive the id.
            for (var i = 0; i < idBytes.Length; i++)
            {
                guidBytes[i] = idBytes[i];
            }
            // Bytes 4–7 receive the language id. Both values are four-byte ints, so idBytes.Length
            // bounds this loop too.
            for (var i = 0; i < idBytes.Length; i++)
            {
                guidBytes[idBytes.Length + i] = languageArray[i];
            }
            return new Guid(guidBytes);
        }
        
        /// <summary>
        /// Each branch casts the value to the type its field expects. A value of another type
        /// throws InvalidCastException.
        /// </summary>
        public static Brivenia.Metadata.RequestModels.UpdateModels.MetadataUpdate GetMetadataValueByTypeId(this object value, MetaFieldDataType metaFieldDataType)
        {
            switch (metaFieldDataType)
            {
                case MetaFieldDataType.MultiSelection:
                    // The list is copied into a new List<string> for the update.
                    var comboStrings = (System.Collections.Generic.IList<string>)value;
                    return new Brivenia.Metadata.RequestModels.UpdateModels.EditMultiComboValueMetadataUpdate()
                    {
                        ComboValues = new System.Collections.Generic.List<string>(comboStrings)
                    };
                case MetaFieldDataType.Tree:
                    var treeValuesV3 = new Brivenia.Collections.ValueList<Brivenia.Metadata.RequestModels.UpdateModels.Values.BaseTreeNodeUpdate>();
                    // Only negative IDs, which mark tree nodes, are kept and negated to the node
                    // id: -42 becomes node 42. References with positive IDs are skipped.
                    if (value is System.Collections.Generic.IList<EPiServer.Core.ContentReference> treeNodes)
                    {
                        foreach (var pageRef in treeNodes.Where((contentReference) =>
                                                            //Unknown treenodes are still a part of the system'
                                                            contentReference.ID < 0).Select((contentReference) =>
                                                                //And is until then added as updates
                                                                contentReference.ID*-1)) //Opposite of when we create the node
                        {
                            treeValuesV3.Add(new Brivenia.Metadata.RequestModels.UpdateModels.Values.ExistingTreeNode(pageRef));
                        }
                    }
                    else if (value is System.Collections.Generic.List<string> treeNodesString)
                    {
                        foreach (var pageRef in treeNodesString)
                        {
                            treeValuesV3.Add(new Brivenia.Metadata.RequestModels.UpdateModels.Values.ExistingTreeNode(Int32.Parse(pageRef)));
                        }
                    }
                    return new Brivenia.Metadata.RequestModels.UpdateModels.TreeMetadataUpdate()
                    {
                        TreeValues = treeValuesV3
                    };
                case MetaFieldDataType.Boolean:
                    return new Brivenia.Metadata.RequestModels.UpdateModels.BitMetadataUpdate()
                    {
                        Value = (bool)value
                    };
                case MetaFieldDataType.DateTime:
                    return new Brivenia.Metadata.RequestModels.UpdateModels.DateTimeMetadataUpdate()
                    {
                        Value = (DateTime)value
                    };
                // Every other type is sent as text. A null value throws here.
                default:
                    return new Brivenia.Metadata.RequestModels.UpdateModels.StringMetadataUpdate()
                    {
                        Value = value.ToString()
                    };
            }
        }
    }
}
