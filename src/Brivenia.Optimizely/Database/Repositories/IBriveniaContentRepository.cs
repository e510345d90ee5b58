using Brivenia.Optimizely.Database.Models;

namespace Brivenia.Optimizely.Database.Repositories
{
	public interface IBriveniaContentRepository<T>
	{
		BriveniaContent<T>? GetBriveniaContentByBaseIdAndType(int baseId, int itemTypeId, int languageId);

		void AddBriveniaContent(BriveniaContent<T> content);

		void DeleteBriveniaContent(int baseId, int itemTypeId);

		void Truncate();
	}
}
