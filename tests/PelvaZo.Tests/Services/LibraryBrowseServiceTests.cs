/*
 * Tests LibraryBrowseService and SemanticTrackSearchService against a ServicesHost database.
 * Tracks are seeded with AddTrackAsync, and the test then edits rows directly through a DbContext
 * to add what the helper does not set: albums, folder paths, preferences and tag similarities.
 */
using Microsoft.EntityFrameworkCore;
using PelvaZo.Domain.Models;
using PelvaZo.Services.LibraryBrowsing;

namespace PelvaZo.Tests.Services;

public class LibraryBrowseServiceTests
{
    [Fact]
    public async Task Browsing_lists_albums_artists_and_folders_and_an_excluded_folder_drops_out()
    {
        await using var host = await ServicesHost.CreateAsync();
        var first = await host.AddTrackAsync("Grit Ridge", "Low Sun", 1990, ["Rock"], ["Calm"]);
        // The genre "rock" differs from "Rock" only by case, yet the genre facet filtered by
        // "ridge" counts both tracks as one genre with two.
        var second = await host.AddTrackAsync("Grit Ridge", "High Tide", 1991, ["rock"]);
        await host.AddTrackAsync("Ana", "Other", 2001, ["Jazz"]);
        await using (var db = await host.Db.CreateDbContextAsync())
        {
            // Both Grit Ridge tracks are moved into the album Dunes under Grit Ridge/Dunes inside
            // the host folder, which gives the folder tree a single artist folder.
            foreach (var track in new[] { first, second })
            {
                var row = await db.Tracks.SingleAsync(t => t.Id == track.Id);
                row.Album = "Dunes";
                row.FilePath = Path.Combine(host.Folder, "Grit Ridge", "Dunes", $"{track.Title}.mp3");
            }
            await db.SaveChangesAsync();
        }
        var browse = new LibraryBrowseService(host.Db, new SemanticTrackSearchService(host.Db));

        // The artist filter "grit ridge" matches regardless of case. The album reports 1991
        // although its tracks are from 1990 and 1991.
        var album = Assert.Single(await browse.GetAlbumsAsync(null, "grit ridge", null));
        Assert.Equal(("Dunes", "Grit Ridge", 1991, 2), (album.Title, album.Artist, album.Year, album.TrackCount));
        Assert.Equal(new[] { "Ana", "Grit Ridge" }, (await browse.GetArtistsAsync()).Select(a => a.Name));
        var genre = Assert.Single(await browse.GetGenreFacetsAsync("ridge"));
        Assert.Equal(2, genre.Count);

        var root = Assert.Single(await browse.GetFolderTreeAsync());
        var artistFolder = Assert.Single(root.Children);
        // The root holds all three tracks, while its only child, Grit Ridge, holds two.
        Assert.Equal((3, 2), (root.TrackCount, artistFolder.TrackCount));
        // Excluding the artist folder hides its two tracks from the total, from genre and mood
        // lookups and from facets, leaving only the Jazz track. The folder stays in the tree,
        // marked IsExcluded.
        await browse.ExcludeFolderAsync(root.LibraryFolderId, artistFolder.Path);
        Assert.Equal(1, await browse.GetTotalTrackCountAsync());
        Assert.Empty(await browse.GetTracksByGenreAsync("rock"));
        Assert.Empty(await browse.GetTracksByMoodAsync("calm"));
        Assert.Equal(["Jazz"], (await browse.GetTrackFacetsAsync()).Single(g => g.Dimension == "Genre").Values.Select(v => v.Label));
        Assert.True(Assert.Single((await browse.GetFolderTreeAsync())[0].Children).IsExcluded);
        await browse.IncludeFolderAsync(root.LibraryFolderId, artistFolder.Path);
        Assert.Equal(2, (await browse.GetTracksByFolderAsync(artistFolder.Path)).Count);
    }

    [Fact]
    public async Task Semantic_search_finds_tracks_by_tags_related_to_the_query_only_when_enabled()
    {
        await using var host = await ServicesHost.CreateAsync();
        var calm = await host.AddTrackAsync("A", "One", moods: ["Calm:90"]);
        var relaxed = await host.AddTrackAsync("B", "Two", moods: ["Relaxed:80"]);
        await host.AddTrackAsync("C", "Three", moods: ["Angry"]);
        var search = new SemanticTrackSearchService(host.Db);
        // Semantic search finds nothing here, not even the exact Calm tag, because it is not yet
        // enabled.
        Assert.Empty(await search.FindMatchesAsync("calm"));

        await using (var db = await host.Db.CreateDbContextAsync())
        {
            var prefs = await db.UserPreferences.FirstOrDefaultAsync();
            // The preferences row may not exist yet, in which case it is created with Id 1.
            if (prefs is null)
                db.UserPreferences.Add(prefs = new UserPreferences { Id = 1 });
            prefs.EnableSemanticSearch = true;
            db.TagSemanticSimilarities.Add(new TagSemanticSimilarity { Tag1 = "Calm", Tag2 = "Relaxed", TagType = "mood", SimilarityScore = 0.9, Provider = "test" });
            await db.SaveChangesAsync();
        }

        var matches = await search.FindMatchesAsync("calm");

        // Calm matches directly at its weight of 90, and Relaxed scores 72, its weight 80 times
        // the 0.9 similarity. Angry has no related tag and is absent.
        Assert.Equal(new[] { (calm.Id, 90.0), (relaxed.Id, 72.0) }, matches.Select(m => (m.TrackId, m.Score)));
    }
}
