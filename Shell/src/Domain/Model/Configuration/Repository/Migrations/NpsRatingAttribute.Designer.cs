namespace Shell.Domain.Model.Configuration.Repository.Migrations
{
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;

    public sealed partial class NpsRatingAttribute : IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(NpsRatingAttribute));

        string IMigrationMetadata.Id
        {
            get { return "201611081331120_NpsRatingAttribute"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            get { return Resources.GetString("Target"); }
        }
    }
}
