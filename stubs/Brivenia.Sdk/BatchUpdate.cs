// Stand-in for the Brivenia DAM .NET SDK (Brivenia.BatchUpdate): batch updates of items' metafield values.
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Brivenia.BatchUpdate.Models;
using Brivenia.HttpAbstraction;

namespace Brivenia.BatchUpdate
{
    public interface IBatchUpdateClient
    {
        Task<List<BatchUpdateResponse>> ApplyBatch(Batch batch);
    }

    internal class BatchUpdateClient : IBatchUpdateClient
    {
        private readonly DamHttp http;
        public BatchUpdateClient(DamHttp http) => this.http = http;

        public Task<List<BatchUpdateResponse>> ApplyBatch(Batch batch) =>
            http.SendJsonAsync<List<BatchUpdateResponse>>(HttpMethod.Post, "briveniacore/batchservice/api/batch", batch);
    }
}

namespace Brivenia.BatchUpdate.Models
{
    public class Batch
    {
        public Batch(params BatchPart[] parts) => Parts = new List<BatchPart>(parts);

        public List<BatchPart> Parts { get; }
    }

    public enum BatchType
    {
        Update
    }

    public class BatchPart
    {
        public List<int> ItemIds { get; } = new();
        public string Target { get; set; }
        public BatchType BatchType { get; set; }
        public List<BatchValue> Values { get; } = new();
    }

    [JsonPolymorphic(TypeDiscriminatorPropertyName = "ValueType")]
    [JsonDerivedType(typeof(IntListBatchValue), "IntList")]
    public abstract class BatchValue
    {
        protected BatchValue(string fieldName, BatchLabelIdProperties properties)
        {
            FieldName = fieldName;
            Properties = properties;
        }

        public string FieldName { get; }
        public BatchLabelIdProperties Properties { get; }
    }

    public class IntListBatchValue : BatchValue
    {
        public IntListBatchValue(string fieldName, List<int> values, BatchLabelIdProperties properties) : base(fieldName, properties) => Values = values;

        public List<int> Values { get; }
    }

    public class BatchLabelIdProperties
    {
        public BatchLabelIdProperties(int labelId) => LabelId = labelId;

        public int LabelId { get; }
    }

    public class BatchUpdateResponse
    {
    }
}
