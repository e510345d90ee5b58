/*
 * Declares an empty generic interface, so implementing it requires no members.
 */
namespace Brivenia.Optimizely.Database.Repositories
{
	public interface IBriveniaContentRepository<T>
	{
	}
}
