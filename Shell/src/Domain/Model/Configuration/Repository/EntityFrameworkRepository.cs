/*
 * Entity Framework context whose two sets map CachedDevice and GeneralSetting objects to tables;
 * the base constructor resolves the database from the connection string or name
 * "DefaultConnection".
 */
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Domain.Model.Configuration.Repository
{
    [ExcludeFromCodeCoverage]
    public class EntityFrameworkRepository : DbContext
    {
        public DbSet<CachedDevice> CachedDevices
        {
            get;
            set;
        }
        
        public DbSet<GeneralSetting> GeneralSettings
        {
            get;
            set;
        }

        public EntityFrameworkRepository()
            : base("DefaultConnection")
        {
        }
    }
}
