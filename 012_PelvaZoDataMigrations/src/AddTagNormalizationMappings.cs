/*
 * Creates the tag_normalization_mappings table, fills it with 32 built-in rows across the genre,
 * subgenre and mood tag types, and then adds two indexes over it. Each row maps a raw tag value to
 * a canonical one, and each value also has a normalized copy, which is what the indexes key on. Up
 * creates the table, seeds it and indexes it, in that order. Down removes the whole table, seeded
 * rows included.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelvaZo.Data.Migrations
{
    /// <summary>
    /// Adds tag_normalization_mappings table to persist alias/case/taxonomy normalization rules.
    /// Built-in rules are seeded.
    /// </summary>
    public partial class AddTagNormalizationMappings : Migration
    {
        /// <summary>
        /// Order matters here: the rows go in before the unique index exists. The seed itself must
        /// therefore hold no two rows with the same TagType and RawValueNormalized, or creating the
        /// index fails.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is NOT NULL. CreatedAt and UpdatedAt fall back to SQLite's
            // CURRENT_TIMESTAMP, and that default is what fills them for the seeded rows, since
            // InsertData leaves both columns out.
            migrationBuilder.CreateTable(
                name: "tag_normalization_mappings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TagType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RawValue = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    RawValueNormalized = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    CanonicalValue = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    CanonicalValueNormalized = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Provenance = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP"),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    // Id autoincrements, so rows inserted after the seed receive ids above the
                    // explicit 1 to 32.
                    table.PrimaryKey("PK_tag_normalization_mappings", x => x.Id);
                });

            // Seed built-in normalization rules (provenance = built-in)
            migrationBuilder.InsertData(
                table: "tag_normalization_mappings",
                columns: new[] { "Id", "CanonicalValue", "CanonicalValueNormalized", "Provenance", "RawValue", "RawValueNormalized", "TagType" },
                values: new object[,]
                {
                    { 1, "Hip Hop", "hip hop", "built-in", "hip-hop", "hip-hop", "genre" },
                    { 2, "Hip Hop", "hip hop", "built-in", "hiphop", "hiphop", "genre" },
                    { 3, "Hip Hop", "hip hop", "built-in", "hip hop", "hip hop", "genre" },
                    { 4, "R&B", "r&b", "built-in", "rnb", "rnb", "genre" },
                    { 5, "R&B", "r&b", "built-in", "rhythm and blues", "rhythm and blues", "genre" },
                    { 6, "R&B", "r&b", "built-in", "rhythm & blues", "rhythm & blues", "genre" },
                    { 7, "Lo-Fi", "lo-fi", "built-in", "lofi", "lofi", "genre" },
                    { 8, "Lo-Fi", "lo-fi", "built-in", "lo fi", "lo fi", "genre" },
                    { 9, "Lo-Fi", "lo-fi", "built-in", "lo-fi", "lo-fi", "genre" },
                    { 10, "Synthpop", "synthpop", "built-in", "synth-pop", "synth-pop", "genre" },
                    { 11, "Synthpop", "synthpop", "built-in", "synth pop", "synth pop", "genre" },
                    { 12, "Trip Hop", "trip hop", "built-in", "trip-hop", "trip-hop", "genre" },
                    { 13, "Trip Hop", "trip hop", "built-in", "trip hop", "trip hop", "genre" },
                    { 14, "Dream Pop", "dream pop", "built-in", "dream-pop", "dream-pop", "genre" },
                    { 15, "Dream Pop", "dream pop", "built-in", "dream pop", "dream pop", "genre" },
                    { 16, "Drum & Bass", "drum & bass", "built-in", "drum and bass", "drum and bass", "subgenre" },
                    { 17, "Drum & Bass", "drum & bass", "built-in", "drum n bass", "drum n bass", "subgenre" },
                    { 18, "Drum & Bass", "drum & bass", "built-in", "drum & bass", "drum & bass", "subgenre" },
                    { 19, "Drum & Bass", "drum & bass", "built-in", "dnb", "dnb", "subgenre" },
                    { 20, "Synthpop", "synthpop", "built-in", "synth-pop", "synth-pop", "subgenre" },
                    { 21, "Synthpop", "synthpop", "built-in", "synth pop", "synth pop", "subgenre" },
                    { 22, "Trip Hop", "trip hop", "built-in", "trip-hop", "trip-hop", "subgenre" },
                    { 23, "Trip Hop", "trip hop", "built-in", "trip hop", "trip hop", "subgenre" },
                    { 24, "Dream Pop", "dream pop", "built-in", "dream-pop", "dream-pop", "subgenre" },
                    { 25, "Dream Pop", "dream pop", "built-in", "dream pop", "dream pop", "subgenre" },
                    { 26, "Laid-Back", "laid-back", "built-in", "laid back", "laid back", "mood" },
                    { 27, "Laid-Back", "laid-back", "built-in", "laid-back", "laid-back", "mood" },
                    { 28, "Feel-Good", "feel-good", "built-in", "feel good", "feel good", "mood" },
                    { 29, "Feel-Good", "feel-good", "built-in", "feel-good", "feel-good", "mood" },
                    { 30, "Up-Tempo", "up-tempo", "built-in", "up tempo", "up tempo", "mood" },
                    { 31, "Up-Tempo", "up-tempo", "built-in", "up-tempo", "up-tempo", "mood" },
                    { 32, "Up-Tempo", "up-tempo", "built-in", "uptempo", "uptempo", "mood" },
                });

            // This index is not unique, because many raw values share one canonical value. For
            // example, rows 1, 2 and 3 all map to hip hop. Queries on TagType plus
            // CanonicalValueNormalized can use it to find every alias of one canonical value.
            migrationBuilder.CreateIndex(
                name: "idx_tag_normalization_canonical",
                table: "tag_normalization_mappings",
                columns: new[] { "TagType", "CanonicalValueNormalized" });

            // Uniqueness holds per tag type, not globally. synth-pop appears as row 10 under genre
            // and as row 20 under subgenre, which this key allows, but a second genre row for
            // synth-pop would be rejected.
            migrationBuilder.CreateIndex(
                name: "idx_tag_normalization_lookup",
                table: "tag_normalization_mappings",
                columns: new[] { "TagType", "RawValueNormalized" },
                unique: true);
        }

        /// <summary>
        /// Dropping the table also removes both indexes and every mapping, built-in or added later.
        /// Rolling back therefore loses any rows inserted after the seed.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "tag_normalization_mappings");
        }
    }
}
