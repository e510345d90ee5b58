/*
 * Entity Framework 6 context over the stored content rows, opened with the database name from the
 * client configuration.
 */
using System.Data.Entity;
using Brivenia.Optimizely.Database.Models.Internal;
using Brivenia.Optimizely.Configuration;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Database
{
	public class BriveniaDatabaseContext : DbContext
	{
		public BriveniaDatabaseContext() : base(ClientConfiguration.DatabaseName) { }

		public DbSet<BriveniaContentItem> BriveniaContent { get; set; }

		/// <summary>
		/// Static initializers run before any instance constructor, so this is resolved before the
		/// base constructor reads DatabaseName.
		/// </summary>
		private static readonly BriveniaClientConfiguration ClientConfiguration = ServiceLocator.Current.GetInstance<BriveniaClientConfiguration>();
	}
}
