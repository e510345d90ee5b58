/*
 * Entity Framework migration that creates the BriveniaContentItems table, with an identity key and
 * a text Data column that the repository fills with JSON, and drops it on rollback.
 */
using System;
using System.Data.Entity.Migrations;

namespace Brivenia.Optimizely.Database.Migrations
{
    public partial class InitialDatabase : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.BriveniaContentItems",
                c => new
                {
                    Id = c.Int(nullable: false, identity: true),
                    ItemId = c.Int(nullable: false),
                    BaseId = c.Int(nullable: false),
                    ItemTypeId = c.Int(nullable: false),
                    LastPublished = c.DateTime(nullable: false),
                    LanguageId = c.Int(nullable: false),
                    Data = c.String(),
                })
                .PrimaryKey(t => t.Id);

            // At most one row can exist per base id, item type and language, which the
            // repository's lookup-then-insert relies on. The column names come from nameof on the
            // generic model, so renaming those properties changes the names this index expects.
            CreateIndex("dbo.BriveniaContentItems", new string[] { nameof(Database.Models.BriveniaContent<object>.BaseId), nameof(Database.Models.BriveniaContent<object>.ItemTypeId), nameof(Database.Models.BriveniaContent<object>.LanguageId) }, unique: true, name: "ix_BriveniaContentItems_BaseId_ItemTypeId_LanguageId");
        }

        public override void Down()
        {
            // Dropping the table also removes its index.
            DropTable("dbo.BriveniaContentItems");
        }
    }
}
