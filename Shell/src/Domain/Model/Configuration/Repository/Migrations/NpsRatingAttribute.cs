namespace Shell.Domain.Model.Configuration.Repository.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.CodeDom.Compiler;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public partial class NpsRatingAttribute : DbMigration
    {
        public override void Up()
        {
            AddColumn("dbo.CachedDevices", "IsNpsRated", c => c.Boolean(nullable: false));
        }
        
        public override void Down()
        {
            DropColumn("dbo.CachedDevices", "IsNpsRated");
        }
    }
}
