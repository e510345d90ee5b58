using System.Data.Entity.Migrations;

namespace Brivenia.Optimizely.Database.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<BriveniaDatabaseContext>
    {
        public Configuration()
        {
            // The schema changes only through explicit migrations and is never inferred from the
            // model.
            AutomaticMigrationsEnabled = false;
            // Migration scaffolding reads and writes classes in this folder.
            MigrationsDirectory = @"Database\Migrations";
        }

        protected override void Seed(BriveniaDatabaseContext context)
        {
            //  This method will be called after migrating to the latest version.
        }
    }
}
