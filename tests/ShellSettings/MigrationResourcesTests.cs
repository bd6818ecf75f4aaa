/*
 * Checks the Entity Framework migrations' embedded resources and operations. Each migration's
 * "Target" resource is found through a ResourceManager keyed on the migration type, then decoded
 * from base64 and gunzipped into model text for string checks. The second test runs
 * InitialCreate.Up and reads DbMigration's non-public Operations by reflection to compare the
 * GeneralSettings table columns with what both target models map.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Model;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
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
            // ResourceManager(Type) looks up resources by the type's full name in its assembly;
            // GetString returns null when there is no "Target" entry, which the next assert
            // rejects.
            var target = new ResourceManager(migration).GetString("Target");
            Assert.False(string.IsNullOrEmpty(target));
            // Decodes in order: base64 string to bytes, gzip to plain stream, stream to text.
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
            // The NPS rating column must appear only in the second migration's model.
            Assert.Contains("ColumnName=\"IsNpsRated\"", npsRating);
        }

        [Fact]
        public void TheInitialMigrationCreatesTheSettingsColumnsThatEachTargetModelMaps()
        {
            var migration = new InitialCreate();
            migration.Up();
            // Up only records operations; the non-public Operations property exposes them without
            // a database.
            var operations = (IEnumerable<MigrationOperation>)typeof(DbMigration).GetProperty("Operations", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(migration);
            // Single fails unless exactly one table is named "dbo.GeneralSettings". In the column
            // check that follows, Value's IsNullable is unset, so its string "Value 200 " ends in
            // a space.
            var settings = operations.OfType<CreateTableOperation>().Single(table => table.Name == "dbo.GeneralSettings");

            // The columns of Repository.GeneralSetting: Name, a required Type and an optional Value.
            Assert.Equal(new[] { "Name 60 False", "Type 20 False", "Value 200 " }, settings.Columns.Select(c => c.Name + " " + c.MaxLength + " " + c.IsNullable));
            // Both snapshots must map the Type and Value columns the same way the initial
            // migration creates them.
            foreach (var target in new[] { Model(typeof(InitialCreate)), Model(typeof(NpsRatingAttribute)) })
            {
                Assert.Contains("<ScalarProperty Name=\"Type\" ColumnName=\"Type\" />", target);
                Assert.Contains("<Property Name=\"Value\" Type=\"nvarchar\" MaxLength=\"200\" Nullable=\"true\" />", target);
            }
        }
    }
}
