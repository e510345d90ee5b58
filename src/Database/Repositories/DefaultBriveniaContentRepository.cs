/*
 * Stores and reads content of type T in the BriveniaContentItems table, keyed by base id, item
 * type and language, with T kept as JSON text. Each method opens and disposes its own database
 * context, so no tracked state is shared between calls. AddBriveniaContent acts as an upsert and
 * logs its errors instead of throwing them, while the read, delete and truncate methods let
 * exceptions reach the caller.
 */
using System;
using System.Data.Entity.Infrastructure;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.Json;
using Brivenia.Optimizely.Database.Models;
using Brivenia.Optimizely.Database.Models.Internal;
using Brivenia.Optimizely.Extensions;
using EPiServer.Logging;

namespace Brivenia.Optimizely.Database.Repositories
{
	public class DefaultBriveniaContentRepository<T> : IBriveniaContentRepository<T>
	{
		public BriveniaContent<T>? GetBriveniaContentByBaseIdAndType(int baseId, int itemTypeId, int languageId)
		{
			using var db = new BriveniaDatabaseContext();
			// Returns null when nothing matches, and the unique index allows at most one match.
			var item = db.BriveniaContent.FirstOrDefault(x => x.BaseId == baseId && x.ItemTypeId == itemTypeId && x.LanguageId == languageId);
			if (item is null)
			{
				return null;
			}

			return new BriveniaContent<T>
			{
				BaseId = item.BaseId,
				ItemId = item.ItemId,
				ItemTypeId = item.ItemTypeId,
				LastPublished = item.LastPublished,
				LanguageId = item.LanguageId,
				Data = JsonSerializer.Deserialize<T>(item.Data)
			};
		}

		public void AddBriveniaContent(BriveniaContent<T> content)
		{
			try
			{
				using var db = new BriveniaDatabaseContext();
				// Looking up first makes a second call with the same key update the row instead of
				// inserting another.
				var item = db.BriveniaContent.FirstOrDefault(x => x.BaseId == content.BaseId && x.ItemTypeId == content.ItemTypeId && x.LanguageId == content.LanguageId);
				if (item is null)
				{
					db.BriveniaContent.Add(new BriveniaContentItem {
						BaseId = content.BaseId,
						ItemId = content.ItemId,
						ItemTypeId = content.ItemTypeId,
						Data = JsonSerializer.Serialize(content.Data),
						LastPublished = content.LastPublished == DateTime.MinValue ? SqlDateTime.MinValue.Value : content.LastPublished,
						LanguageId = content.LanguageId
					});
				}
				else
				{
					// Only Data and LastPublished change on update; the existing row keeps its
					// ItemId.
					item.Data = JsonSerializer.Serialize(content.Data);
					item.LastPublished = content.LastPublished == DateTime.MinValue ? SqlDateTime.MinValue.Value : content.LastPublished;
				}

				db.SaveChanges();
			}
			catch (DbUpdateException updateException)
			{
				// Nothing is logged when the extension reports a unique constraint violation, such
				// as another writer inserting the same key between the lookup and SaveChanges,
				// which leaves that writer's row in place.
				if (updateException.IsUniqueConstraintViolation())
				{
					// Do nothing
				}
				else
				{
					LogManager.GetLogger(GetType()).Error($"DefaultBriveniaContentRepository::AddBriveniaContent: Failed to insert asset in database with following combination: ({content.BaseId},{content.ItemTypeId}, {content.LanguageId})");
					LogManager.GetLogger(GetType()).Error(updateException.Message);
				}
			}
			catch (Exception exception)
			{
				// Every other failure, including serialization errors, is logged and swallowed, so
				// the caller cannot tell that the write failed.
				LogManager.GetLogger(GetType()).Error($"DefaultBriveniaContentRepository::AddBriveniaContent: Failed to insert asset in database with following combination: ({content.BaseId},{content.ItemTypeId}, {content.LanguageId})");
				LogManager.GetLogger(GetType()).Error(exception.Message);
			}
		}

		public void DeleteBriveniaContent(int baseId, int itemTypeId)
		{
			using var db = new BriveniaDatabaseContext();
			// Removes the rows for every language of this base id and item type; when nothing
			// matches, SaveChanges has nothing to write.
			db.BriveniaContent.RemoveRange(db.BriveniaContent.Where(a => a.BaseId == baseId && a.ItemTypeId == itemTypeId));
			db.SaveChanges();
		}

		public void Truncate()
		{
			using var db = new BriveniaDatabaseContext();
			// Raw SQL removes every row in one statement, bypassing the context, and the reseed
			// that follows restarts the identity counter.
			db.Database.ExecuteSqlCommand("TRUNCATE TABLE BriveniaContentItems");
			db.Database.ExecuteSqlCommand("DBCC CHECKIDENT('BriveniaContentItems', RESEED, 0)");
		}
	}
}
