using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PelvaZo.Data;

namespace PelvaZo.Tests.Data;

public class MigrationChainTests
{
    [Fact]
    public async Task Migrate_on_a_fresh_file_builds_every_mapped_table_and_column_once()
    {
        // A unique file in the temp folder keeps runs apart; the finally block removes it.
        var path = Path.Combine(Path.GetTempPath(), $"pelvazo-{Guid.NewGuid():N}.db");
        var options = new DbContextOptionsBuilder<PelvaZoDbContext>().UseSqlite($"DataSource={path}").Options;
        try
        {
            await using (var db = new PelvaZoDbContext(options))
            {
                await db.Database.MigrateAsync();
            }

            // A second context reads the applied migrations back from the file rather than from
            // the state of the first context.
            await using var again = new PelvaZoDbContext(options);
            var applied = (await again.Database.GetAppliedMigrationsAsync()).Count();
            await again.Database.MigrateAsync();
            Assert.Empty(await again.Database.GetPendingMigrationsAsync());
            Assert.Equal(applied, (await again.Database.GetAppliedMigrationsAsync()).Count());
            // Equal counts mean that every migration in the assembly was applied, none skipped.
            Assert.Equal(again.Database.GetMigrations().Count(), applied);
            Assert.False(again.Database.HasPendingModelChanges());

            var missing = new List<string>();
            await using var connection = new SqliteConnection($"DataSource={path}");
            await connection.OpenAsync();
            foreach (var table in again.Model.GetRelationalModel().Tables)
            {
                var columns = new HashSet<string>();
                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT name FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table.Name);
                await using (var reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync()) columns.Add(reader.GetString(0));
                }

                // Names are collected as table.column, so one assertion reports every gap.
                missing.AddRange(table.Columns.Where(c => !columns.Contains(c.Name)).Select(c => $"{table.Name}.{c.Name}"));
            }

            Assert.Empty(missing);
        }
        finally
        {
            // Clearing the pool closes any pooled connection still holding the file before it is
            // deleted.
            SqlitePool.Clear(path);
            File.Delete(path);
        }
    }
}
