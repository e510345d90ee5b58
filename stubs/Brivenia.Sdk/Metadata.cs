// Stand-in for the Brivenia DAM .NET SDK (Brivenia.Metadata, Brivenia.Models.Metadata, Brivenia.Collections): metafields and metadata updates.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Brivenia.HttpAbstraction;
using Brivenia.Metadata.RequestModels.UpdateModels;
using Brivenia.Metadata.ResponseModels;

namespace Brivenia.Metadata
{
    public interface IMetaFieldService
    {
        /// <summary>Every metafield of the DAM, one entry per label (language).</summary>
        Task<List<MetaFieldResponse>> GetAllMetaFields();
    }

    public interface IMetadataValueService
    {
        /// <summary>Writes the values to the DAM; false (and logged) when the DAM refuses or cannot be reached.</summary>
        Task<bool> ApplyUpdate(List<MetadataUpdate> updates);
    }

    internal class MetaFieldService : IMetaFieldService
    {
        private readonly DamHttp http;
        public MetaFieldService(DamHttp http) => this.http = http;

        public Task<List<MetaFieldResponse>> GetAllMetaFields() =>
            http.SendJsonAsync<List<MetaFieldResponse>>(HttpMethod.Get, "briveniacore/adminservice/api/metafields", null);
    }

    internal class MetadataValueService : IMetadataValueService
    {
        private readonly DamHttp http;
        public MetadataValueService(DamHttp http) => this.http = http;

        public async Task<bool> ApplyUpdate(List<MetadataUpdate> updates)
        {
            try
            {
                await http.SendJsonAsync<System.Text.Json.JsonElement>(HttpMethod.Post, "briveniacore/metadataservice/api/values", updates);
                return true;
            }
            catch (Exception ex)
            {
                http.Logger.LogError("Metadata update failed: " + ex.Message);
                return false;
            }
        }
    }
}

namespace Brivenia.Metadata.ResponseModels
{
    public class MetaFieldResponse
    {
        public int MetafieldId { get; set; }
        public int LabelId { get; set; }
        public int LanguageId { get; set; }
        public Guid Guid { get; set; }
        public Models.Metadata.MetaFieldDataType Type { get; set; }
        public int GroupId { get; set; }
    }
}

namespace Brivenia.Metadata.ResponseModels.ReturnModels.ColumnValueListModels
{
    // The connector names this namespace in a using; nothing of it is called.
    internal static class NamespaceAnchor
    {
    }
}

namespace Brivenia.Models.Metadata
{
    public enum MetaFieldDataType
    {
        String,
        Note,
        Boolean,
        DateTime,
        MultiSelection,
        Tree
    }
}

namespace Brivenia.Collections
{
    public class ValueList<T> : List<T>
    {
    }
}

namespace Brivenia.Metadata.RequestModels.UpdateModels
{
    /// <summary>One metafield label's new value for the target items.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "UpdateType")]
    [JsonDerivedType(typeof(StringMetadataUpdate), "String")]
    [JsonDerivedType(typeof(BitMetadataUpdate), "Bit")]
    [JsonDerivedType(typeof(DateTimeMetadataUpdate), "DateTime")]
    [JsonDerivedType(typeof(EditMultiComboValueMetadataUpdate), "EditMultiComboValue")]
    [JsonDerivedType(typeof(TreeMetadataUpdate), "Tree")]
    public abstract class MetadataUpdate
    {
        public List<int> TargetItemIds { get; } = new();
        public int MetaFieldLabelId { get; set; }
    }

    public class StringMetadataUpdate : MetadataUpdate
    {
        public string Value { get; set; }
    }

    public class BitMetadataUpdate : MetadataUpdate
    {
        public bool Value { get; set; }
    }

    public class DateTimeMetadataUpdate : MetadataUpdate
    {
        public DateTime Value { get; set; }
    }

    public class EditMultiComboValueMetadataUpdate : MetadataUpdate
    {
        public List<string> ComboValues { get; set; } = new();
    }

    public class TreeMetadataUpdate : MetadataUpdate
    {
        public Collections.ValueList<Values.BaseTreeNodeUpdate> TreeValues { get; set; } = new();
    }
}

namespace Brivenia.Metadata.RequestModels.UpdateModels.Values
{
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "NodeType")]
    [JsonDerivedType(typeof(ExistingTreeNode), "Existing")]
    public abstract class BaseTreeNodeUpdate
    {
    }

    /// <summary>A tree node (folder) the DAM already has, by its id.</summary>
    public class ExistingTreeNode : BaseTreeNodeUpdate
    {
        public ExistingTreeNode(int treeNodeId) => TreeNodeId = treeNodeId;

        public int TreeNodeId { get; }
    }
}
