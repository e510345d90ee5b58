/*
 * Names the integer change-type code 1 as Delete.
 */
namespace Brivenia.Optimizely.Models.Internal.BriveniaWebhook
{
	public static class ChangeType
	{
		public const int Delete = 1;
	}
}
