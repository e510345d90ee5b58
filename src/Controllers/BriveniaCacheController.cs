/*
 * POST actions that clear cached asset data. DeleteCache does this for the asset ids listed in the
 * JSON body, and DeleteAllCache for every asset the client returns. Both deserialize the body into
 * CacheRequestData. For each asset they then run up to three separate deletions selected by its
 * flags: blobs, the database entry, and the cached content found through the content reference
 * derived from the asset id. If no flag is set, no deletion runs and the response still reports
 * success.
 */
using Brivenia.Optimizely.Controllers;
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.ServiceLocation;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Brivenia.Optimizely.Controllers
{
	[Authorize(Roles = "WebEditors,WebAdmins,Administrators,BriveniaEditors")]
	public class BriveniaCacheController : BriveniaController
	{

		[HttpPost]
		public ActionResult DeleteCache()
		{
			CacheRequestData body;
			using (var rd = new StreamReader(Request.Body, Encoding.UTF8))
			{
				// Blocks on the async read to get the whole body. System.Text.Json matches
				// property names case-sensitively by default, so the JSON keys must match the
				// CacheRequestData property names.
				var req = rd.ReadToEndAsync().Result;
				body = JsonSerializer.Deserialize<CacheRequestData>(req);
			}

			// A null or empty id list returns success false in an ordinary JSON response rather
			// than an error status.
			if (body.AssetIds == null || !body.AssetIds.Any())
			{
				return Json(new { success = false, error = "No assetIds found" });
			}

			IBriveniaClient client = ServiceLocator.Current.GetInstance<IBriveniaClient>();

			// The three flags act independently, so each id can get any combination of the
			// deletions, in the fixed order blob, database, content.
			if (body.BlobCache || body.DataCache || body.DatabaseCache)
			{
				foreach (int id in body.AssetIds)
				{
					if (body.BlobCache)
					{
						client.DeleteBlobs(id);
					}

					if (body.DatabaseCache)
					{
						client.DeleteDatabaseEntry(id);
					}

					if (body.DataCache)
					{
						client.RemoveCachedContent(id.GetReferenceFromAssetId(), true);
					}
				}
			}

			return Json(new { success = true });
		}

		[HttpPost]
		public ActionResult DeleteAllCache()
		{
			CacheRequestData body;
			using (var rd = new StreamReader(Request.Body, Encoding.UTF8))
			{
				var req = rd.ReadToEndAsync().Result;
				body = JsonSerializer.Deserialize<CacheRequestData>(req);
			}

			IBriveniaClient client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
			// The full asset list is loaded before the flags are checked, and any AssetIds in the
			// body are ignored here.
			List<Models.Internal.DigiAsset> allAssets = client.GetAllAssetIds();
			if (body.BlobCache || body.DataCache || body.DatabaseCache)
			{
				foreach (Models.Internal.DigiAsset asset in allAssets)
				{
					if (body.BlobCache)
					{
						client.DeleteBlobs(asset.AssetId);
					}

					if (body.DatabaseCache)
					{
						client.DeleteDatabaseEntry(asset.AssetId);
					}

					if (body.DataCache)
					{
						client.RemoveCachedContent(asset.AssetId.GetReferenceFromAssetId(), true);
					}
				}
			}

			return Json(new { success = true });
		}

		/// <summary>
		/// Request body shape shared by both actions; AssetIds is read only by DeleteCache.
		/// </summary>
		public class CacheRequestData
		{
			public List<int> AssetIds { get; set; }
			public bool BlobCache { get; set; }
			public bool DataCache { get; set; }
			public bool DatabaseCache { get; set; }
		}
	}

}
