namespace Shell.Domain.Model.Configuration.Repository.Migrations
{
    using System.Data.Entity.Migrations;
    using System.CodeDom.Compiler;
    
    [GeneratedCode("EntityFramework.Migrations", "6.1.3-40302")]
    public partial class InitialCreate : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.CachedDevices",
                c => new
                    {
                        SerialNumber = c.String(nullable: false, maxLength: 80),
                        FirmwareVersion = c.String(maxLength: 60),
                        CustomName = c.String(maxLength: 60),
                        AudioName = c.String(maxLength: 200),
                        LatestFirmwareVersion = c.String(maxLength: 60),
                        LatestFirmwareVersionReleaseNoteUrl = c.String(maxLength: 60),
                        ProductName = c.String(nullable: false, maxLength: 60),
                        DateCreated = c.DateTime(nullable: false),
                        LastDateConnected = c.DateTime(nullable: false),
                        LastDateUsbDisconnected = c.DateTime(nullable: false),
                        SupportsFirmwareVersion = c.Boolean(nullable: false),
                        IsUpdateAvailable = c.Boolean(nullable: false),
                        ProductId = c.Int(),
                        ProductTypeId = c.Int(),
                        VendorId = c.Int(),
                        MajorType = c.Int(),
                        SubType = c.Int(),
                        CachedDevice_SerialNumber = c.String(maxLength: 80),
                    })
                .PrimaryKey(t => t.SerialNumber)
                .ForeignKey("dbo.CachedDevices", t => t.CachedDevice_SerialNumber)
                .Index(t => t.CachedDevice_SerialNumber);
            
            CreateTable(
                "dbo.GeneralSettings",
                c => new
                    {
                        Name = c.String(nullable: false, maxLength: 60),
                        Type = c.String(nullable: false, maxLength: 20),
                        Value = c.String(maxLength: 200),
                    })
                .PrimaryKey(t => t.Name);
            
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.CachedDevices", "CachedDevice_SerialNumber", "dbo.CachedDevices");
            DropIndex("dbo.CachedDevices", new[] { "CachedDevice_SerialNumber" });
            DropTable("dbo.GeneralSettings");
            DropTable("dbo.CachedDevices");
        }
    }
}
