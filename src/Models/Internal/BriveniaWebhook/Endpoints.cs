/*
 * Newtonsoft.Json shapes for a list of webhook endpoints, where each Endpoint maps the JSON keys
 * id, name, endpointUrl and subscriptions.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Brivenia.Optimizely.Models.Internal.BriveniaWebhook
{
	[Serializable]
	public class Endpoints
	{
		/// <summary>
		/// Has no JsonProperty attribute, so it binds through default name matching.
		/// </summary>
		public List<Endpoint> ListOfEndpoints { get; set; }
	}

	[Serializable]
	public class Endpoint
	{
		[JsonProperty(PropertyName = "id")]
		public int Id { get; set; }

		[JsonProperty(PropertyName = "name")]
		public string Name { get; set; }

		[JsonProperty(PropertyName = "endpointUrl")]
		public string EndpointUrl { get; set; }

		[JsonProperty(PropertyName = "subscriptions")]
		public List<int> Subscriptions { get; set; }
	}
}
