using System;
using System.IO;
using System.IO.Compression;
using System.Resources;
using Shell.Domain.Model.Configuration.Repository.Migrations;
using Xunit;

namespace Tests.ShellSettings
{
    /// <summary>
    /// Each migration's model snapshot ("Target"), which Entity Framework reads when it migrates
    /// the database, is found under the name its Designer file looks it up by.
    /// </summary>
    public class MigrationResourcesTests
    {
        private static string Model(Type migration)
        {
            var target = new ResourceManager(migration).GetString("Target");
            Assert.False(string.IsNullOrEmpty(target));
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(target)), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void EachMigrationsTargetModelLoadsAndOnlyTheSecondHasTheRatingColumn()
        {
            var initial = Model(typeof(InitialCreate));
            var npsRating = Model(typeof(NpsRatingAttribute));

            Assert.Contains("EntitySet Name=\"CachedDevices\"", initial);
            Assert.DoesNotContain("IsNpsRated", initial);
            Assert.Contains("ColumnName=\"IsNpsRated\"", npsRating);
        }
    }
}
