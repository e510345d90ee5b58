/*
 * A data contract for a change notification that carries a change type and its changed ids, marked
 * as a known type so the Optimizely event service can carry it.
 */
using System.Runtime.Serialization;
using EPiServer.Events;

namespace Brivenia.Optimizely.Models.Internal.BriveniaWebhook
{
	[DataContract]
	[EventsServiceKnownType]
	public class UpdateNotification
	{
		[DataMember]
		public int ChangeType { get; set; }

		[DataMember]
		public ChangeData Data { get; set; }
	}

	public class ChangeData
	{
		[DataMember]
		public int ItemId { get; set; }

		[DataMember]
		public int BaseId { get; set; }

		[DataMember]
		public int AssetId
		{
			// AssetId, ComboValueId, MetafieldId and TreeValueId are write-only aliases that all
			// store into BaseId, so BaseId ends up holding the last of them written.
			set => BaseId = value;
		}

		[DataMember]
		public int ComboValueId
		{
			set => BaseId = value;
		}

		[DataMember]
		public int MetafieldId
		{
			set => BaseId = value;
		}

		[DataMember]
		public int TreeValueId
		{
			set => BaseId = value;
		}
	}

}
