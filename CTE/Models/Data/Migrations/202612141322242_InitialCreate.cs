namespace CTE.Models.Data.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        public override void Up()
        {
            CreateTable(
                "dbo.Settings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 50),
                        Value = c.String(maxLength: 50),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.TimeWindows",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        WeekDays = c.Int(nullable: false),
                        StartTimeMS = c.Int(nullable: false),
                        EndTimeMS = c.Int(nullable: false),
                        AllowedTimeMS = c.Int(nullable: false),
                        ModifiedOn = c.DateTime(nullable: false),
                        IsOverride = c.Boolean(nullable: false),
                        OverrideExpireDate = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.Users",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(nullable: false, maxLength: 50),
                        IsAdmin = c.Boolean(nullable: false),
                        Flags = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);
            
            CreateTable(
                "dbo.TimeMarks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        UserId = c.Int(nullable: false),
                        StartTime = c.DateTime(nullable: false),
                        EndTime = c.DateTime(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.Users", t => t.UserId, cascadeDelete: true)
                .Index(t => t.UserId);
            
            CreateTable(
                "dbo.UserTimeWindows",
                c => new
                    {
                        User_Id = c.Int(nullable: false),
                        TimeWindow_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => new { t.User_Id, t.TimeWindow_Id })
                .ForeignKey("dbo.Users", t => t.User_Id, cascadeDelete: true)
                .ForeignKey("dbo.TimeWindows", t => t.TimeWindow_Id, cascadeDelete: true)
                .Index(t => t.User_Id)
                .Index(t => t.TimeWindow_Id);
            
        }
        
        public override void Down()
        {
            DropForeignKey("dbo.UserTimeWindows", "TimeWindow_Id", "dbo.TimeWindows");
            DropForeignKey("dbo.UserTimeWindows", "User_Id", "dbo.Users");
            DropForeignKey("dbo.TimeMarks", "UserId", "dbo.Users");
            DropIndex("dbo.UserTimeWindows", new[] { "TimeWindow_Id" });
            DropIndex("dbo.UserTimeWindows", new[] { "User_Id" });
            DropIndex("dbo.TimeMarks", new[] { "UserId" });
            DropTable("dbo.UserTimeWindows");
            DropTable("dbo.TimeMarks");
            DropTable("dbo.Users");
            DropTable("dbo.TimeWindows");
            DropTable("dbo.Settings");
        }
    }
}
