/*
 * Configures Entity Framework migrations for EntityFrameworkRepository: schema changes apply
 * automatically even when they drop data, and seeding inserts nothing.
 */
namespace Shell.Domain.Model.Configuration.Repository.Migrations
{
    using System;
    using System.Configuration;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using System.Windows;
   
    internal sealed class Configuration : DbMigrationsConfiguration<EntityFrameworkRepository>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
            MigrationsDirectory = @"Domain\Model\Configuration\Repository\Migrations";
            // Points the DataDirectory substitution token at the user's roaming application-data
            // folder, so connection strings containing |DataDirectory| resolve to a path there.
            AppDomain.CurrentDomain.SetData("DataDirectory", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        }

        protected override void Seed(EntityFrameworkRepository context)
        {
        }

    }
}
